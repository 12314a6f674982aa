// Stand-in for the Windows tool Listdlls.exe, so that ProcessChecking can run here under Mono.
// It lists, for each running process with the name that it is given, the files that the
// process has mapped, read from /proc/PID/maps.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Listdlls
{
    class Program
    {
        /// <summary>
        /// The process name is the last argument; -accepteula before it is ignored. Prints a line
        /// with the name and id of each process of that name, then each mapped file's path once.
        /// </summary>
        static int Main(string[] args)
        {
            string v_name = args.Length > 0 ? args[args.Length - 1] : "";
            foreach (Process v_process in Process.GetProcesses())
            {
                try
                {
                    if (v_process.ProcessName != v_name)
                    {
                        continue;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process ended after it was listed.
                    continue;
                }

                Console.WriteLine(v_name + " pid: " + v_process.Id);
                try
                {
                    HashSet<string> v_paths = new HashSet<string>();
                    foreach (string v_line in File.ReadAllLines("/proc/" + v_process.Id + "/maps"))
                    {
                        // The path, where a line has one, is all from its first slash on.
                        int v_start = v_line.IndexOf('/');
                        string v_path = v_start >= 0 ? v_line.Substring(v_start) : null;
                        if (v_path != null && v_paths.Add(v_path))
                        {
                            Console.WriteLine(v_path);
                        }
                    }
                }
                catch (Exception v_ex)
                {
                    Console.WriteLine("Cannot read the mapped files: " + v_ex.Message);
                }
            }
            return 0;
        }
    }
}
