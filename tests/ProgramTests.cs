/*
 * Runs Program.Main in separate mono processes. Each Child copies the program into a fresh folder,
 * writes the exe's config with the chosen log mode, and can add a registry value that forces the
 * debug log. It redirects standard output into a buffer, and Dispose kills any process still
 * running. The tests check the console log and the process staying alive, that a second instance
 * exits with code 99, and where each log mode writes. The display state file comes from Support,
 * whose environment variable the children inherit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace LogonDisplayControl.Tests
{
    /// <summary>
    /// Program.Main, in processes of its own under Mono, with the stand-ins.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The program creates the forced log in a subfolder, so searches for this pattern include
        /// all subdirectories.
        /// </summary>
        private const string ForcedLog = "HANGDEBUG_LOGONDEBUG_*.log";

        /// <summary>
        /// A started program: its folder, where it runs and keeps its config, log and registry.
        /// </summary>
        private sealed class Child : IDisposable
        {
            /// <summary>
            /// A separate folder per child keeps each run's config, logs and registry apart.
            /// </summary>
            public readonly string Folder = Support.NewFolder();
            public readonly StringBuilder Output = new StringBuilder();
            public readonly Process Process;

            /// <param name="logMode">STRING_LOG_MODE in the exe's config file</param>
            /// <param name="exe">the program's exe, or the test exe (SecondInstance)</param>
            public Child(string logMode, bool forceLog, string exe = "LogonDisplayControl.exe")
            {
                // With the default exe the same file is copied twice, which works because
                // overwrite is true.
                foreach (string file in new[] { "LogonDisplayControl.exe", "Interop.CUILib.dll", exe })
                {
                    File.Copy(Path.Combine(Support.Bin, file), Path.Combine(Folder, file), true);
                }
                string config = File.ReadAllText(Path.Combine(Support.Bin, "LogonDisplayControl.exe.config"));
                // This relies on the built config holding an empty value element, which is filled
                // with the log mode.
                File.WriteAllText(Path.Combine(Folder, "LogonDisplayControl.exe.config"), config.Replace("<value></value>", "<value>" + logMode + "</value>"));

                if (forceLog)
                {
                    // HKLM in Mono's registry, as MONO_REGISTRY_PATH lays it out.
                    string key = (string)typeof(Program).GetField("registry_path", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
                    // MONO_REGISTRY_PATH stores keys as lowercase folders, with backslashes turned
                    // into path separators.
                    string keyFolder = Path.Combine(Folder, "registry", "LocalMachine", key.ToLower().Replace('\\', '/'));
                    Directory.CreateDirectory(keyFolder);
                    File.WriteAllText(Path.Combine(keyFolder, "values.xml"), "<values><value name=\"ForceLogEnabled\" type=\"int\">1</value></values>");
                }

                ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.WorkingDirectory = Folder;
                info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Support.Bin, "libuser32.so");
                // Setting this keeps the child's registry inside its own folder, so the forced-log
                // value reaches only this child.
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");

                Process = new Process { StartInfo = info };
                // Output lines arrive on another thread, so the builder is locked here and in
                // Text.
                Process.OutputDataReceived += (sender, e) => { lock (Output) { Output.AppendLine(e.Data); } };
                Process.Start();
                // Asynchronous reading can begin only after Start.
                Process.BeginOutputReadLine();
            }

            public string Text
            {
                get { lock (Output) { return Output.ToString(); } }
            }

            public void Dispose()
            {
                // Kill runs only for a live process, and WaitForExit makes sure the process is
                // gone before it is disposed.
                if (!Process.HasExited)
                {
                    Process.Kill();
                }
                Process.WaitForExit();
                Process.Dispose();
            }
        }

        [Fact]
        public void Start_LogsTheConsoleSession_StaysRunning_AndASecondInstanceQuitsWith99()
        {
            Support.WriteState("laptop", "internal", 0);
            using (Child first = new Child("console", false))
            {
                // On a timeout, the child's output becomes the failure message.
                Assert.True(Support.WaitFor(() => first.Text.Contains("SetVisibleCore : quit")), first.Text);
                // Session 7 comes from the session=7 line that WriteState writes.
                Assert.Contains("Program.Main : Session ID : 7", first.Text);
                Thread.Sleep(500);
                // The program keeps running after SetVisibleCore, at least for the half second
                // waited here.
                Assert.False(first.Process.HasExited);
            }

            // The test exe holds the mutex before it calls Main. forceLog is on so that this
            // instance's log lands in a file the test can read.
            using (Child second = new Child("", true, Path.GetFileName(typeof(SecondInstance).Assembly.Location)))
            {
                Assert.True(second.Process.WaitForExit(30000));
                Assert.Equal(99, second.Process.ExitCode);
                string log = Support.ReadFiles(second.Folder, ForcedLog, SearchOption.AllDirectories);
                Assert.Contains("Program.Main : Has been created , quit", log);
                // The second instance quits before the form exists, so it never reaches
                // SetVisibleCore.
                Assert.DoesNotContain("SetVisibleCore", log);
            }
        }

        [Fact]
        public void LogMode_RegistryForcesTheDebugLog_FileWritesBesideTheExe_EmptyWritesNone()
        {
            Support.WriteState("laptop", "internal", 0);
            using (Child forced = new Child("console", true))
            {
                Assert.True(Support.WaitFor(() => Support.ReadFiles(forced.Folder, ForcedLog, SearchOption.AllDirectories).Contains("SetVisibleCore : quit")));
                Assert.Contains("Session ID : 7", Support.ReadFiles(forced.Folder, ForcedLog, SearchOption.AllDirectories));
                // The forced debug log replaces console mode, so nothing is written to standard
                // output.
                Assert.Equal("", forced.Text.Trim());
            }

            Support.WriteState("laptop", "internal", 0);
            using (Child file = new Child("file", false))
            {
                // File mode writes beside the exe, so only the top folder is searched.
                Assert.True(Support.WaitFor(() => Support.ReadFiles(file.Folder, "LOGONDISPLAYCONTROL_*.log").Contains("SetRotate pc-only with result : 0")));
            }

            Support.WriteState("laptop", "internal", 0);
            using (Child none = new Child("", false))
            {
                // With no log mode the program still adjusts the screen. The wait proves it ran,
                // and the sleep gives any log time to appear.
                Assert.True(Support.WaitFor(() => Support.Display == "800x1280@1"));
                Thread.Sleep(500);
                Assert.Empty(Directory.GetFiles(none.Folder, "*.log", SearchOption.AllDirectories));
                Assert.Equal("", none.Text.Trim());
            }
        }
    }
}
