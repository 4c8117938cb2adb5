/*
 * Drives the program's form inside the test process, using the display state file that Support
 * writes before each action and reads back after it. Host clears the form's private static
 * instance by reflection, calls Start and waits until the instance appears. SettingChange sends
 * the message to the form on the form's own thread. The other tests either build a form directly
 * or call static methods, and reach private handlers through Support.Call. Every test sets the
 * state first and then checks the resulting width x height @ orientation string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Form = LogonDisplayControl.Program.LogonDisplayControlForm;

namespace LogonDisplayControl.Tests
{
    /// <summary>
    /// The form, in this process, on the display stand-in. Where Mono never raises an event, the
    /// test calls the handler that the form subscribed, as Windows would.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// The private static field that holds the running form. Host clears it and reads it back
        /// to get the form that Start created.
        /// </summary>
        private static readonly FieldInfo Instance = typeof(Form).GetField("mInstance", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>Starts the form as a caller does, as the first in this process.</summary>
        private static Form Host()
        {
            // Clearing the field makes Start act as if no form had been started before, even when
            // an earlier test left one.
            Instance.SetValue(null, null);
            Form.Start();
            // Start creates the form asynchronously, so the test polls for the instance, up to 300
            // × 50 ms.
            Assert.True(Support.WaitFor(() => Instance.GetValue(null) != null));
            return (Form)Instance.GetValue(null);
        }

        /// <summary>WM_SETTINGCHANGE as Windows sends it on a switch of mode, on the form's thread.</summary>
        private static void SettingChange(Form form)
        {
            // lParam carries a Unicode string naming the changed setting area, and the form reads
            // it from there.
            IntPtr area = Marshal.StringToHGlobalUni("ConvertibleSlateMode");
            try
            {
                // Invoke runs the call on the form's thread and blocks until it finishes, so the
                // string is still allocated while WndProc reads it.
                form.Invoke(new MethodInvoker(() => Support.Call(form, "WndProc", Message.Create(form.Handle, 0x1A, IntPtr.Zero, area))));
            }
            finally
            {
                Marshal.FreeHGlobal(area);
            }
        }

        [Fact]
        public void Start_HostsTheHiddenForm_WhichAdjustsTheScreenFirst_AndStopEndsIt()
        {
            // Laptop mode on the internal screen at orientation 0 should come out as portrait
            // orientation 1, with width and height swapped.
            Support.WriteState("laptop", "internal", 0);
            Form form = Host();
            Assert.Equal("800x1280@1", Support.Display);
            Assert.False(form.Visible);

            Form.Stop();
            // Stop closes the form on its own thread, so disposal is awaited rather than checked
            // at once.
            Assert.True(Support.WaitFor(() => form.IsDisposed));
        }

        [Fact]
        public void Stop_BeforeStart_Throws()
        {
            // With the instance cleared, Stop has nothing to stop.
            Instance.SetValue(null, null);
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Form.Stop());
            Assert.Equal("Notifier not started", error.Message);
        }

        /// <summary>
        /// For example, laptop with external at orientation 1 turns back to 0, and the state's
        /// 800x1280 becomes 1280x800.
        /// </summary>
        [Theory]
        [InlineData("laptop", "unknown", 0, "800x1280@1")]
        [InlineData("laptop", "extend", 0, "800x1280@1")]
        [InlineData("laptop", "external", 1, "1280x800@0")]
        [InlineData("slate", "external", 1, "1280x800@0")]
        [InlineData("slate", "internal", 0, "1280x800@0")]
        public void AdjustScreen_TurnsTheScreenAsModeAndTopologyCallFor(string mode, string topology, int orientation, string expected)
        {
            Support.WriteState(mode, topology, orientation);
            // The form is built directly, without Start, so AdjustScreen runs once on the test
            // thread.
            using (Form form = new Form())
            {
                Support.Call(form, "AdjustScreen", 0);
            }
            Assert.Equal(expected, Support.Display);
        }

        [Fact]
        public void AdjustScreen_InLaptopClone_SetsTheDriverToClone_OrLogsThatItFailed()
        {
            using (LogCapture log = new LogCapture())
            using (Form form = new Form())
            {
                // The driver starts as "extended", so a written "clone" shows that the driver was
                // actually set.
                Support.WriteState("laptop", "clone", 0, "extended");
                Support.Call(form, "AdjustScreen", 0);
                // The clone setting finishes on another thread, so the test waits for the end log
                // line.
                Assert.True(Support.WaitFor(() => log.Text.Contains("end setCloneByCUI")));
                Assert.Contains("begin setCloneByCUI", log.Text);
                Assert.DoesNotContain("failed", log.Text);
                Assert.Equal("clone", Support.State("driver"));
                Assert.Equal("1280x800@0", Support.Display);

                // A driver that reports no configuration is left as it is.
                Support.WriteState("laptop", "clone", 0, "");
                Support.Call(form, "AdjustScreen", 0);
                // The count of 2 waits for the second run's end line rather than the first one's.
                Assert.True(Support.WaitFor(() => Regex.Matches(log.Text, "end setCloneByCUI").Count == 2));
                Assert.Contains("setCloneByCUISystemConfig failed", log.Text);
                Assert.Equal("", Support.State("driver"));
            }
        }

        [Fact]
        public void SetRotate_SwapsTheSizeOnlyBetweenLandscapeAndPortrait_AndSkipsTheCurrentOrientation()
        {
            Support.WriteState("laptop", "internal", 0);
            // A null target calls the static SetRotate, where 0 means success. Going 0→2 keeps
            // 1280x800, 2→3 swaps it to 800x1280, and 3→1 keeps it.
            Assert.Equal(0, Support.Call(null, "SetRotate", 2u));
            Assert.Equal("1280x800@2", Support.Display);
            Assert.Equal(0, Support.Call(null, "SetRotate", 3u));
            Assert.Equal("800x1280@3", Support.Display);
            Assert.Equal(0, Support.Call(null, "SetRotate", 1u));
            Assert.Equal("800x1280@1", Support.Display);
            // Asking for the current orientation returns -105 and leaves the display unchanged.
            Assert.Equal(-105, Support.Call(null, "SetRotate", 1u));
            Assert.Equal("800x1280@1", Support.Display);
        }

        [Fact]
        public void SettingChange_RotatesOnlyOnASwitchIntoLaptopMode()
        {
            // The form starts in slate mode, so the first change below is a switch into laptop
            // mode.
            Support.WriteState("slate", "internal", 0);
            Form form = Host();
            try
            {
                Support.WriteState("laptop", "internal", 0);
                SettingChange(form);
                Assert.Equal("800x1280@1", Support.Display);

                // The mode has not changed.
                Support.WriteState("laptop", "internal", 0);
                SettingChange(form);
                Assert.Equal("1280x800@0", Support.Display);

                Support.WriteState("slate", "internal", 0);
                SettingChange(form);
                Assert.Equal("SlateMode", form.CurrentDeviceStatus);
                Assert.Equal("1280x800@0", Support.Display);

                // Unknown topology, and WMI counts no monitor.
                Support.WriteState("laptop", "unknown", 0);
                SettingChange(form);
                Assert.Equal("800x1280@1", Support.Display);
            }
            finally
            {
                // Stopping here stops a later Host from finding this form still running.
                Form.Stop();
            }
        }

        [Fact]
        public void DisplaySettingsChanged_AdjustsTheScreen()
        {
            Support.WriteState("laptop", "internal", 0);
            using (Form form = new Form())
            {
                Support.Call(form, "SystemEvents_DisplaySettingsChanged", null, EventArgs.Empty);
            }
            Assert.Equal("800x1280@1", Support.Display);
        }

        [Fact]
        public void PowerModeChanged_AdjustsTheScreenOnResumeOnly()
        {
            Support.WriteState("laptop", "internal", 0);
            using (Form form = new Form())
            {
                // A suspend must change nothing. The one-second sleep gives any wrongly started
                // adjustment time to land.
                Support.Call(form, "SystemEvents_PowerModeChanged", null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                Thread.Sleep(1000);
                Assert.Equal("1280x800@0", Support.Display);

                Support.Call(form, "SystemEvents_PowerModeChanged", null, new PowerModeChangedEventArgs(PowerModes.Resume));
                // Resume adjusts the screen off the calling thread, so the test polls for the
                // result.
                Assert.True(Support.WaitFor(() => Support.Display == "800x1280@1"));
            }
        }

        [Fact]
        public void SessionSwitch_LogsTheReason()
        {
            using (LogCapture log = new LogCapture())
            using (Form form = new Form())
            {
                Support.Call(form, "SystemEvents_SessionSwitch", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
                // Log lines read className.methodName : message.
                Assert.Contains("LogonDisplayControlForm.SystemEvents_SessionSwitch : enter Reason : SessionLock", log.Text);
            }
        }

        [Fact]
        public void AutoRotateState_LogsAChangeOnly()
        {
            using (LogCapture log = new LogCapture())
            using (Form form = new Form())
            {
                // The log shows that the property starts at AR_ENABLED. Only the first assignment
                // changes it, so exactly one change line is logged.
                form.AutoRotateState = Form.tagAR_STATE.AR_DISABLED;
                form.AutoRotateState = Form.tagAR_STATE.AR_DISABLED;
                Assert.Single(Regex.Matches(log.Text, "AutoRotateState from AR_ENABLED to AR_DISABLED"));
                Assert.Single(Regex.Matches(log.Text, "AutoRotateState from"));
            }
        }

        [Fact]
        public void ShowLog_AppendsToTheSessionsLog_AndStartsItAgainPast4000000Bytes()
        {
            // The current folder belongs to the whole process, so it is restored in finally.
            string before = Environment.CurrentDirectory;
            // Under Mono the Windows path is one oddly named file in the current folder.
            Environment.CurrentDirectory = Support.NewFolder();
            try
            {
                // The second argument becomes part of the file name, and true appends to the file.
                Form.ShowLog("first", "3", true);
                Form.ShowLog("second", "3", true);
                string path = Directory.GetFiles(".", "*ServiceLog3.txt")[0];
                // Each entry is the message, four spaces and a millisecond timestamp, with a blank
                // line before the next entry.
                Assert.Matches(@"^first    \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\n\r?\nsecond ", File.ReadAllText(path));

                // Padding takes the file past 4,000,000 bytes, and the next entry starts the file
                // again.
                File.AppendAllText(path, new string('x', 4000000));
                Form.ShowLog("third", "3", false);
                Assert.StartsWith("third ", File.ReadAllText(path));
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }
    }
}
