/*
 * Finds processes in the current user's session that have dtm.dll or valvue3.exe in their module
 * listing, and keeps asking the user to close them before installation goes on. Names are gathered
 * from a process snapshot, then narrowed by an exact-name whitelist, a session check and a
 * substring keyword filter. Each remaining name is passed to Listdlls.exe, and its text output is
 * searched for the two file names. A Retry/Cancel dialog lists the matches; Retry rescans and
 * queries again. The exit code is 1 once nothing matches and 0 when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace ProcessChecking
{
    class Program
    {
        /// <summary>
        /// The exit code comes straight from the check: 1 means no listed process matched, and 0
        /// means the user pressed Cancel.
        /// </summary>
        static int Main()
        {
            return CheckValVueProcess();
        }

        public static bool IsProcessRunningSameSession(string processName)
        {
            // Compares against every process with that name, so it returns true if at least one
            // instance is in this session, even when the instance being examined belongs to
            // another session.
            int currentSessionID = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName(processName).Where(p => p.SessionId == currentSessionID).Any();
        }


        /// <summary>
        /// Lowercased substring match, so "svchost" is caught by "host" and "SearchApp" by
        /// "app"-free rules only if another keyword fits. A true result drops the name from every
        /// scan.
        /// </summary>
        public static bool IsProcessKeyWord(string processName)
        {
            // Lowercasing makes the keyword test case-insensitive. The keywords are substrings, so
            // "Notepad" becomes "notepad" and is dropped by "note", and "RuntimeBroker" is dropped
            // by "ime".
            string v_processName = processName.ToLower();

            return  v_processName.IndexOf("host") >= 0
                    || v_processName.IndexOf("rss") >= 0
                    || v_processName.IndexOf("chat") >= 0
                    || v_processName.IndexOf("team") >= 0
                    || v_processName.IndexOf("player") >= 0
                    || v_processName.IndexOf("cloud") >= 0
                    || v_processName.IndexOf("drive") >= 0
                    || v_processName.IndexOf("wave") >= 0
                    || v_processName.IndexOf("display") >= 0
                    || v_processName.IndexOf("screen") >= 0
                    || v_processName.IndexOf("notif") >= 0
                    || v_processName.IndexOf("ime") >= 0
                    || v_processName.IndexOf("help") >= 0
                    || v_processName.IndexOf("setup") >= 0
                    || v_processName.IndexOf("vmware") >= 0
                    || v_processName.IndexOf("video") >= 0
                    || v_processName.IndexOf("code") >= 0
                    || v_processName.IndexOf("chrome") >= 0
                    || v_processName.IndexOf("serv") >= 0
                    || v_processName.IndexOf("note") >= 0
                    || v_processName.IndexOf("system") >= 0
                    || v_processName.IndexOf("setting") >= 0
                    || v_processName.IndexOf("prompt") >= 0
                    || v_processName.IndexOf("calc") >= 0
                    || v_processName.IndexOf("paint") >= 0;
        }

        /// <summary>
        /// Collects the names of the processes in this session once, then asks Listdlls which
        /// of them load dtm.dll or valvue3.exe. It repeats the query on each Retry until none match
        /// or the user cancels.
        /// </summary>
        static int CheckValVueProcess()
        {
            string args;
            //Ignore processes
            HashSet<string> HS_WhitelistProcess = new HashSet<string>();
            // Entries are compared exactly and case-sensitively by the default string comparer,
            // against ProcessName, which has no ".exe" suffix.
            HS_WhitelistProcess.Add("dtmINSPECTOR.TestEngine");
            HS_WhitelistProcess.Add("dtmINSPECTOR");
            HS_WhitelistProcess.Add("powershell");
            HS_WhitelistProcess.Add("mstsc");
            HS_WhitelistProcess.Add("svchost");
            HS_WhitelistProcess.Add("conhost");
            HS_WhitelistProcess.Add("taskhostw");
            HS_WhitelistProcess.Add("ctfmon");
            HS_WhitelistProcess.Add("msedge");
            HS_WhitelistProcess.Add("Cortana");
            HS_WhitelistProcess.Add("RuntimeBroker");
            HS_WhitelistProcess.Add("explorer");
            HS_WhitelistProcess.Add("winlogon");
            HS_WhitelistProcess.Add("fontdrvhost");
            HS_WhitelistProcess.Add("SecurityHealthSystray");
            HS_WhitelistProcess.Add("UserOOBEBroker");
            HS_WhitelistProcess.Add("Microsoft.Photos");
            HS_WhitelistProcess.Add("msvsmon");
            HS_WhitelistProcess.Add("rdpclip");
            HS_WhitelistProcess.Add("dwm");
            HS_WhitelistProcess.Add("VsHub");
            HS_WhitelistProcess.Add("ScriptedSandbox64");
            HS_WhitelistProcess.Add("SearchApp");
            HS_WhitelistProcess.Add("cmd");
            HS_WhitelistProcess.Add("TextInputHost");
            HS_WhitelistProcess.Add("PhoneExperienceHost");
            HS_WhitelistProcess.Add("MSBuild");
            HS_WhitelistProcess.Add("ProcessChecking");
            HS_WhitelistProcess.Add("ShellExperienceHost");
            HS_WhitelistProcess.Add("OneDrive");
            HS_WhitelistProcess.Add("SearchProtocolHost");

            // Holds one entry per distinct process name, so Listdlls runs once per name however
            // many instances share it. It only grows; a name stays in it after its processes exit.
            HashSet<string> HashSet_ProcessName = new HashSet<string>();
            // Used as a set of matching names: key and value are both the process name, and the
            // values form the list shown in the dialog.
            Dictionary<string, string> Dict_v_ProcessOccupyValVue = new Dictionary<string, string>();
            Dict_v_ProcessOccupyValVue.Clear();

            Process[] local_process = Process.GetProcesses();
            //Loop through process names, save non-whitelisted process names to the HashSet
            foreach (Process chkProcess in local_process)
            {
                // The cheap whitelist lookup runs first. The session check enumerates processes
                // again for each name it is asked about.
                if (!HS_WhitelistProcess.Contains(chkProcess.ProcessName))
                {
                    //Only get processes of the same session id
                    if (!HashSet_ProcessName.Contains(chkProcess.ProcessName) && IsProcessRunningSameSession(chkProcess.ProcessName) && !IsProcessKeyWord(chkProcess.ProcessName))
                    {
                        HashSet_ProcessName.Add(chkProcess.ProcessName);
                    }
                }
            }
 
            string v_msg;
            do
            {
                v_msg = "The installer are ready to be installed. The following application(s) must be closed before the installation can proceed:";
                bool v_IsFound = false;
                // On the first pass the dictionary is still empty, so the initial snapshot is
                // used. A later pass is only reached after a match, so the dictionary is non-empty
                // and the scan is repeated, picking up processes started since the previous pass.
                if(Dict_v_ProcessOccupyValVue.Count > 0)
                {
                    local_process = Process.GetProcesses();
                    foreach (Process chkProcess in local_process)
                    {
                        if (!HS_WhitelistProcess.Contains(chkProcess.ProcessName))
                        {
                            //Only get processes of the same session id
                            if (!HashSet_ProcessName.Contains(chkProcess.ProcessName) && IsProcessRunningSameSession(chkProcess.ProcessName) && !IsProcessKeyWord(chkProcess.ProcessName))
                            {
                                HashSet_ProcessName.Add(chkProcess.ProcessName);
                            }
                        }
                    }
                }

                // Cleared before querying so the dialog lists only processes that still match now,
                // not ones the user has already closed.
                Dict_v_ProcessOccupyValVue.Clear();
                //Run the hashset of process names through listdlls.exe to see if any of them have the dtm.dll loaded 
                foreach (var processName in HashSet_ProcessName)
                {
                    
                    // Quoting keeps a name that contains spaces as a single argument. The
                    // -accepteula switch stops Listdlls from prompting for its licence on first
                    // run.
                    args = " -accepteula \"" + processName + "\"";
                    //Building listdlls parms

                    var proc_info = new ProcessStartInfo()
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        WorkingDirectory = Directory.GetCurrentDirectory(),
                        FileName = "Listdlls.exe",
                        Arguments = args,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    string chkProcessValVueDLL;
                    using (Process v_ListdllsProcess = Process.Start(proc_info))
                    {
                        // All output is read before WaitForExit. If it waited first, a listing
                        // larger than the pipe buffer would block the child and this process
                        // forever.
                        chkProcessValVueDLL = v_ListdllsProcess.StandardOutput.ReadToEnd();
                        v_ListdllsProcess.WaitForExit();
                    }
                    // The whole listing text is searched case-insensitively, so any line that
                    // mentions either file name, such as a module path ending in dtm.dll, counts
                    // as a match.
                    if (chkProcessValVueDLL.ToLower().Contains("dtm.dll") || chkProcessValVueDLL.ToLower().Contains("valvue3.exe"))
                    {
                        /*Because the exe filename is valvue3.exe and the process name is ValVue3, filter it*/
                        //Add the process name to the returned error message
                        if (!Dict_v_ProcessOccupyValVue.ContainsKey(processName))
                        {
                            Dict_v_ProcessOccupyValVue.Add(processName, processName);
                        }
                        v_IsFound = true;
                    }
                }

                // With no match, the method returns at once and no dialog is shown.
                if (!v_IsFound)
                {
                    return 1;
                }

                v_msg += "\r\n \r\n ";
                foreach(string chkMsgVal in Dict_v_ProcessOccupyValVue.Values)
                {
                    v_msg+= chkMsgVal;
                    v_msg += "\r\n";
                }

                // A Retry result re-runs the loop body. Cancel or closing the dialog falls through
                // to return 0.
                v_msg += "\r\nPlease close the application(s) and press Retry to continue with the installation. \r\n";
            }
            while(DialogResult.Retry == MessageBox.Show(v_msg, "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1));

            return 0;
        }
    }
}
