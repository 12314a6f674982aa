using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ProcessChecking.Tests
{
    /// <summary>
    /// Runs Program's rules, and its Main as the program runs: from the folder that holds
    /// Listdlls.exe, against copies of sleep that each test starts in a temp folder of its own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string v_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly List<Process> v_holders = new List<Process>();

        public ProgramTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(v_folder);
        }

        public void Dispose()
        {
            // A box that a failed test left open is cancelled, so the next test starts without it.
            if (Application.OpenForms.Count > 0)
            {
                Press(DialogResult.Cancel);
            }
            v_holders.ForEach(End);
            Directory.Delete(v_folder, true);
        }

        [Fact]
        public void KeywordRuleMatchesInsideNamesInAnyCase()
        {
            Assert.True(Program.IsProcessKeyWord("UpdateHOSTx"));
            Assert.False(Program.IsProcessKeyWord("valvue3"));
        }

        [Fact]
        public void SessionRuleFindsOnlyRunningNames()
        {
            Assert.True(Program.IsProcessRunningSameSession(Process.GetCurrentProcess().ProcessName));
            Assert.False(Program.IsProcessRunningSameSession("absent" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void NothingHoldsReturnsOneWithoutBox()
        {
            AssertNoBoxAndOne();
        }

        [Fact]
        public void HoldersAreListedOnceAndCancelReturnsZero()
        {
            StartHolder("holderapp", true);
            StartHolder("valvue3.exe", false);
            Task<int> v_main = StartMain();

            string v_msg = WaitForBox(v_main);
            Assert.Single(Names(v_msg), "holderapp");
            Assert.Single(Names(v_msg), "valvue3");
            Press(DialogResult.Cancel);
            Assert.Equal(0, Finish(v_main));
        }

        [Fact]
        public void RetryListsOnlyHoldersLeftAndReturnsOneWhenNoneAre()
        {
            Process v_library = StartHolder("holderapp", true);
            Process v_tool = StartHolder("valvue3.exe", false);
            Task<int> v_main = StartMain();

            Assert.Contains("holderapp", Names(WaitForBox(v_main)));
            End(v_library);
            Press(DialogResult.Retry);
            Assert.Equal(new[] { "valvue3" }, Names(WaitForBox(v_main)));
            End(v_tool);
            Press(DialogResult.Retry);
            Assert.Equal(1, Finish(v_main));
        }

        [Fact]
        public void WhitelistedHolderIsNotReported()
        {
            StartHolder("cmd", true);
            AssertNoBoxAndOne();
        }

        [Fact]
        public void KeywordHolderIsNotReportedInFirstScan()
        {
            StartHolder("updatehost", true);
            AssertNoBoxAndOne();
        }

        /// <summary>
        /// Starts a copy of sleep under the file name given; with the library, it also loads a
        /// copy of libdl named dtm.dll.
        /// </summary>
        private Process StartHolder(string fileName, bool loadsLibrary)
        {
            string v_path = Path.Combine(v_folder, fileName);
            File.Copy("/bin/sleep", v_path);
            ProcessStartInfo v_info = new ProcessStartInfo(v_path, "600") { UseShellExecute = false };
            if (loadsLibrary)
            {
                v_info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(v_folder, "dtm.dll");
                File.Copy(LibdlPath(), v_info.EnvironmentVariables["LD_PRELOAD"]);
            }
            Process v_holder = Process.Start(v_info);
            v_holders.Add(v_holder);
            return v_holder;
        }

        /// <summary>The path of the library that ldconfig names libdl.so.2.</summary>
        private static string LibdlPath()
        {
            ProcessStartInfo v_info = new ProcessStartInfo("ldconfig", "-p") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process v_ldconfig = Process.Start(v_info))
            {
                string v_line = v_ldconfig.StandardOutput.ReadToEnd().Split('\n').First(l => l.Trim().StartsWith("libdl.so.2 "));
                v_ldconfig.WaitForExit();
                return v_line.Substring(v_line.IndexOf("=> ") + 3).Trim();
            }
        }

        /// <summary>Ends a holder by its own process id, so no scan sees it end.</summary>
        private static void End(Process holder)
        {
            if (!holder.HasExited)
            {
                holder.Kill();
            }
            holder.WaitForExit();
        }

        private static Task<int> StartMain()
        {
            return Task.Run(() => (int)typeof(Program).Assembly.EntryPoint.Invoke(null, null));
        }

        /// <summary>Waits for Main's box and returns its message; null when Main ends first.</summary>
        private static string WaitForBox(Task<int> main)
        {
            for (int i = 0; i < 1200 && !main.IsCompleted; i++)
            {
                Form v_box = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (v_box != null && v_box.IsHandleCreated)
                {
                    return (string)v_box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v_box);
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>Answers the open box and waits until it has closed.</summary>
        private static void Press(DialogResult result)
        {
            Form v_box = Application.OpenForms[0];
            v_box.Invoke((MethodInvoker)(() => v_box.DialogResult = result));
            while (Application.OpenForms.Count > 0)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>Main's exit code; throws where Main threw.</summary>
        private static int Finish(Task<int> main)
        {
            Assert.True(main.Wait(TimeSpan.FromMinutes(2)));
            return main.Result;
        }

        private static void AssertNoBoxAndOne()
        {
            Task<int> v_main = StartMain();
            Assert.Null(WaitForBox(v_main));
            Assert.Equal(1, Finish(v_main));
        }

        /// <summary>The names that the box lists, between its heading and its closing line.</summary>
        private static string[] Names(string message)
        {
            string[] v_lines = message.Split('\n').Select(l => l.Trim()).ToArray();
            return v_lines.Skip(2).TakeWhile(l => l.Length > 0).ToArray();
        }
    }
}
