/*
 * Runs a hidden Windows Forms window that keeps the primary display's orientation in step with the
 * device's slate or laptop mode and with the current display topology. Main first picks logging
 * from a registry flag or, failing that, the application setting. It then uses a named mutex so
 * that only the first instance runs the form; a later one exits with code 99. On its first
 * SetVisibleCore call the form reads the slate mode, adjusts the screen and subscribes to
 * SystemEvents. Display changes, resume from sleep and WM_SETTINGCHANGE then re-run the rotation
 * logic, and OnClosed removes the subscriptions.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices; // DllImport
using System.IO;
using System.Management; // for WMI SEARCH

namespace LogonDisplayControl
{
    static class Program
    {
        /// <summary>
        /// Serves as the mutex name in Main, the form's Name and the folder name used by ShowLog.
        /// </summary>
        public static readonly string AppName = "LogonDisplayControl";

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();


        /// <summary>
        /// Returns true only when ForceLogEnabled under HKLM holds the DWORD 1. A missing key, a
        /// missing value or a value of another type gives false. The registry view is chosen by OS
        /// bitness, so a 32-bit process on 64-bit Windows reads the 64-bit view instead of the
        /// redirected one.
        /// </summary>
        private static bool is_write_log()
        {
            bool isWriteLogMode = false;

            Microsoft.Win32.RegistryKey reg_key;

            if (System.Environment.Is64BitOperatingSystem)
            {
                reg_key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                reg_key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }

            Microsoft.Win32.RegistryKey key = reg_key.OpenSubKey(registry_path, false);
            // key has its own handle, so closing the base key here does not close it.
            reg_key.Close();

            if (key == null)
            {
                return false;
            }
            

            // The sentinel is not 1, so when the read below fails the flag counts as off.
            int val = int.MinValue;
            try
            {
                // The unboxing cast throws on a missing value (null) or on a non-int type such as
                // a string, and the catch keeps the sentinel.
                val = (int)key.GetValue("ForceLogEnabled");
            }
            catch
            {
                // nothing
            }
            key.Close();


            if (val == 1)
            {
                isWriteLogMode = true;
            }
            
            return isWriteLogMode;
        }
        

        private const string registry_path = @"SOFTWARE\BRIVERIA\BRIVERIA T100HAN DisplayControl";

        /// <summary>
        /// Main
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The registry flag takes precedence over STRING_LOG_MODE; when it is set, the setting
            // is not read at all.
            bool isWriteLogMode = is_write_log();

            if (isWriteLogMode)
            {
                string dir = @"C:\Users\Public\T100HANDEBUG";

                // The file name carries the start time down to the second, so launches in
                // different seconds write to different files.
                Logger.init(string.Format("HANGDEBUG_LOGONDEBUG_{0}", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")), dir);

                Logger.enable(-1);
            }
            else
            {
                // Lower-casing lets "Console" or "FILE" match. If reading the setting throws,
                // logMode stays empty, and the default branch makes no Logger init or enable call.
                string logMode = string.Empty;
                try
                {
                    logMode = LogonDisplayControl.Properties.Settings.Default.STRING_LOG_MODE.ToLower();
                }
                catch
                {
                }

                switch (logMode)
                {
                    case "console":
                        Logger.init_for_console_mode();
                        Logger.enable(-1);
                        break;
                    case "file":

                        // File logging goes next to the running executable, not to the public
                        // debug folder used by the registry flag.
                        string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                        Logger.init(string.Format("LOGONDISPLAYCONTROL_{0}", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss")), path);

                        Logger.enable(-1);
                        break;
                    default:
                        break;
                }
            }

            // The console session id is only logged; nothing else reads it.
            uint sessionId = WTSGetActiveConsoleSessionId();
            Logger.log_info(string.Concat("Session ID : " , sessionId), "Program", "Main");
            
            bool createdNew;
            // The mutex is requested as initially owned. createdNew is false when another process
            // already holds this name in the same namespace. Without a "Global\" prefix that
            // namespace is per session. The using block keeps the handle until Application.Run
            // returns, so the name stays taken for the form's whole lifetime.
            using (Mutex mutex = new Mutex(true, AppName, out createdNew))
            {
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // Blocks until the form's message loop ends, through Close or
                    // Application.Exit.
                    Application.Run(new LogonDisplayControlForm());
                }
                else
                {
                    Logger.log_info("Has been created , quit", "Program", "Main");
                    Logger.close();
                    // The process ends here, so the using block and the final log lines below are
                    // not reached on this path.
                    System.Environment.Exit(99);
                }
            }

            Logger.log_info("Go to end", "Program", "Main");
            Logger.close();
        }

        #region  LogonDisplayControlForm

        /// <summary>
        /// A form that stays hidden but owns a message loop, which delivers WM_SETTINGCHANGE to
        /// WndProc and lets Invoke marshal calls onto its thread.
        /// </summary>
        public class LogonDisplayControlForm : Form
        {

            /// <summary>
            /// Field
            /// </summary>

            private string _currentDeviceStatus = _laptopModeKeyword;
            /// <summary>
            /// The only string treated as laptop mode. Any other status value, such as "SlateMode",
            /// is handled as tablet by AdjustScreen.
            /// </summary>
            private const string _laptopModeKeyword = "LaptopMode";
            /// <summary>
            /// Set from the OS auto-rotation state by GetUserAutoRotateSetting.
            /// </summary>
            private bool _autoRotate = true;
            private int _cloneWidth = -1;
            private int _cloneHeight = -1;

            /// <summary>
            /// For this index GetSystemMetrics returns 0 while the device is in slate mode and
            /// nonzero otherwise.
            /// </summary>
            private const int SM_CONVERTIBLESLATEMODE = 0x2003; //GetSystemMetrics 

            private const int WM_SETTINGCHANGE = 0x1A;


            /// <summary>
            /// Property
            /// </summary>
            public string CurrentDeviceStatus
            {
                get
                {
                    return _currentDeviceStatus;
                }
                set
                {

                    // Skipping an equal value means repeated WM_SETTINGCHANGE messages with an
                    // unchanged mode cause no rotation.
                    if (_currentDeviceStatus == value)
                    {
                        return;
                    }

                    LogWriter<LogonDisplayControlForm>.log_info(string.Format("CurrentDeviceStatus from {0} to {1}",_currentDeviceStatus,value), "Set_CurrentDeviceStatus");

                    _currentDeviceStatus = value;

                    // Only a switch into laptop mode acts, and unlike AdjustScreen it has no
                    // delay. It rotates to 1 for an internal-only topology, or for the unknown
                    // topology when WMI counts at most one monitor. Switching to slate only
                    // records the new value.
                    if (_currentDeviceStatus == _laptopModeKeyword)
                    {
                        // Laptop mode

                        /////////////////////////////////////////////////
                        // Rotate
                        /////////////////////////////////////////////////

                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();
                        LogWriter<LogonDisplayControlForm>.log_info(string.Format("displayStatus : {0}", displayStatus.ToString()),"AdjustScreen");

                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                        {
                            LogWriter<LogonDisplayControlForm>.log_info("SetRotate(1)", "AdjustScreen");
                            SetRotate(1);
                        }

                        ////////////////////////////////////////////////
                        // Unknow Display Mode with Monitor with 1
                        ///////////////////////////////////////////////

                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32)
                        {
                            // A failed WMI query returns 0, which also satisfies the cnt <= 1 test
                            // and leads to rotation.
                            int cnt = GetMonitorCountByWMISearch();

                            LogWriter<LogonDisplayControlForm>.log_info(string.Concat("GetMonitorCountByWMISearch count:", cnt), "AdjustScreen");

                            if (cnt <= 1)
                            {
                                LogWriter<LogonDisplayControlForm>.log_info("SetRotate(1)", "AdjustScreen");
                                SetRotate(1);
                            }
                        }
                    }
                }
            }

            #region Auto Rotation ( not done )
            /// <summary>
            /// AR = Auto Rotate
            /// </summary>
            public enum tagAR_STATE : uint
            {
                /// <summary>
                /// AR_ENABLED is zero, so it cannot be tested with a mask. The other members are
                /// single bits that GetAutoRotationState may combine, for example AR_DOCKED |
                /// AR_MULTIMON = 0x48.
                /// </summary>
                AR_ENABLED = 0x0,
                AR_DISABLED = 0x1,
                AR_SUPPRESSED = 0x2,
                AR_REMOTESESSION = 0x4,
                AR_MULTIMON = 0x8,
                AR_NOSENSOR = 0x10,
                AR_NOT_SUPPORTED = 0x20,
                AR_DOCKED = 0x40,
                AR_LAPTOP = 0x80,
            }

            /// <summary>
            /// Becomes true once GetUserAutoRotateSetting has copied the OS setting into
            /// _autoRotate.
            /// </summary>
            private bool _getUserAutoRotateSetting;

            /// <summary>
            /// Get the state of auto rotation to AutoRotateStates
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool GetAutoRotationState(ref tagAR_STATE input);

            /// <summary>
            ///  Change the auto rotation state
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "#2507")]
            public static extern bool SetAutoRotation(bool enable);

            private tagAR_STATE _autoRotateState;

            public tagAR_STATE AutoRotateState
            {
                get
                {
                    return _autoRotateState;
                }
                set
                {

                    // Equal values return early so only real transitions are logged.
                    if (_autoRotateState == value)
                    {
                        return;
                    }

                    LogWriter<LogonDisplayControlForm>.log_info(string.Format("AutoRotateState from {0} to {1}",_autoRotateState,value), "Set_AutoRotateState");

                    _autoRotateState = value;
                }
            }

            #endregion

            /// <summary>
            /// Constructor
            /// </summary>

            private static LogonDisplayControlForm mInstance;
            public LogonDisplayControlForm()
            {
                // Gives the window the same name as the mutex.
                this.Name = AppName;
            }

            /// <summary>
            /// Runs another instance of this form on a background STA thread with its own message
            /// loop; being a background thread, it does not keep the process alive. mInstance is
            /// set only when SetVisibleCore runs on that form, so Stop throws until then.
            /// </summary>
            public static void Start()
            {
                ThreadStart ts = new ThreadStart(runForm);

                Thread t = new Thread(ts);

                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Start();
            }

            public static void Stop()
            {
                if (mInstance == null)
                {
                    throw new InvalidOperationException("Notifier not started");
                }

                // Invoke runs endForm on the thread that created the window handle, as Close
                // requires, and waits for it to finish.
                mInstance.Invoke(new MethodInvoker(mInstance.endForm));
            }

            private void endForm()
            {
                this.Close();
                // Application.Exit ends the message loops on all threads, which also releases
                // Main's Application.Run.
                Application.Exit();
            }

            private static void runForm()
            {
                Application.Run(new LogonDisplayControlForm());
            }

            /// <summary>
            /// Application.Run asks to show the form; the value is forced to false below, so the
            /// window stays hidden while its message loop runs. Setup happens only while mInstance
            /// is null. CreateHandle is needed because a form that is never shown has no window to
            /// receive messages or serve Invoke. The status field is set directly, bypassing the
            /// property setter, so the only rotation comes from AdjustScreen, which sleeps 500 ms
            /// on this thread first.
            /// </summary>
            protected override void SetVisibleCore(bool value)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", "SetVisibleCore");

                if (mInstance == null)
                {

                    this.CreateHandle();

                    /////////////////////////////////////////////////

                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();

                    ////////////////////////////////////////////////

                    AdjustScreen();

                    ///////////////////////////////////////////////

                    Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                    Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
                    Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                }
                mInstance = this;
                value = false;

                LogWriter<LogonDisplayControlForm>.log_info("quit", "SetVisibleCore");
                base.SetVisibleCore(value);
            }

            /// <summary>
            /// On resume, AdjustScreen runs on a new background thread so the handler returns at
            /// once. The default 500 ms wait applies before the state is read. The catch only
            /// covers failing to create or start the thread.
            /// </summary>
            private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info(string.Format("enter with Mode : {0}",e.Mode),"SystemEvents_PowerModeChanged");
                switch (e.Mode)
                {
                    case Microsoft.Win32.PowerModes.Resume:
                        {
                            try
                            {
                                new Thread(new ThreadStart(() => { 
                                    AdjustScreen(); }
                                )) { IsBackground = true }.Start();
                            }
                            catch
                            {
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Session switches are only logged; no display change is made.
            /// </summary>
            private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info(string.Format("enter Reason : {0}", e.Reason),"SystemEvents_SessionSwitch");
                LogWriter<LogonDisplayControlForm>.log_info("quit", "SystemEvents_SessionSwitch");
            }

            /// <summary>
            /// Keeps only the enable flag; the sensor result returned by GetAutoRotateStates is
            /// discarded.
            /// </summary>
            private void GetUserAutoRotateSetting()
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", "GetUserAutoRotateSetting");

                bool enableAutoRotate = false;
                GetAutoRotateStates(out enableAutoRotate);
                _autoRotate = enableAutoRotate;

                _getUserAutoRotateSetting = true;
                LogWriter<LogonDisplayControlForm>.log_info("quit", "GetUserAutoRotateSetting");
            }

            /// <summary>
            /// Returns whether a usable rotation sensor is reported and sets enableAutoRotate from
            /// the AR_DISABLED bit. If the API call fails, both stay false. Example: a state of
            /// 0x48 gives no sensor, because AR_DOCKED is set, and enable true, because bit 0x1 is
            /// clear. AR_NOSENSOR is tested before AR_LAPTOP and AR_DOCKED, but any of them alone
            /// gives false.
            /// </summary>
            private bool GetAutoRotateStates(out bool enableAutoRotate)
            {

                bool snsrPresent = false;
                enableAutoRotate = false;

                tagAR_STATE ar_state = tagAR_STATE.AR_NOSENSOR;

                bool ret = GetAutoRotationState(ref ar_state);

                LogWriter<LogonDisplayControlForm>.log_info(string.Concat("GetAutoRotationState, result:", ret, "  want:", ar_state), "GetAutoRotateStates");

                if (ret)
                {

                    if ((ar_state & tagAR_STATE.AR_NOSENSOR) == tagAR_STATE.AR_NOSENSOR)
                    {
                        snsrPresent = false;
                    }
                    else if ((ar_state & tagAR_STATE.AR_LAPTOP) == tagAR_STATE.AR_LAPTOP)
                    {
                        snsrPresent = false;
                    }
                    else if ((ar_state & tagAR_STATE.AR_DOCKED) == tagAR_STATE.AR_DOCKED)
                    {
                        snsrPresent = false;
                    }
                    else
                    {
                        snsrPresent = true;
                    }

                    if ((ar_state & tagAR_STATE.AR_DISABLED) == tagAR_STATE.AR_DISABLED)
                    {
                        enableAutoRotate = false;
                    }
                    else
                    {
                        enableAutoRotate = true;
                    }
                }

                return snsrPresent;

            }

            /// <summary>
            /// Runs AdjustScreen synchronously on the thread raising the event. A rotation made by
            /// SetRotate raises this event again, but on that pass the orientation already matches,
            /// so SetRotate makes no further change.
            /// </summary>
            void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter","SystemEvents_DisplaySettingsChanged");
                try
                {
                    AdjustScreen(500);
                }
                catch
                {
                }
                LogWriter<LogonDisplayControlForm>.log_info("quit", "SystemEvents_DisplaySettingsChanged");
            }

            /// <summary>
            /// Blocks the calling thread for waitTime ms before reading state. In laptop mode:
            /// internal-only or extend rotates to 1, external-only rotates to 0, clone hands off to
            /// the CUI wrapper, and the unknown topology rotates to 1 when at most one monitor is
            /// counted. In any other mode only external-only is handled, rotating to 0. Exceptions
            /// are logged and do not propagate.
            /// </summary>
            private void AdjustScreen(int waitTime = 500)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter","AdjustScreen");
                Thread.Sleep(waitTime);
                try
                {
                    // Writes the field directly, bypassing the setter, so no second rotation is
                    // triggered here. A later WM_SETTINGCHANGE compares against this fresh value.
                    // On resume this runs on a background thread while WndProc writes the same
                    // field on the UI thread.
                    _currentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();

                    if (_currentDeviceStatus == _laptopModeKeyword)
                    {
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();

                        LogWriter<LogonDisplayControlForm>.log_info(string.Format("displayStatus : {0}",displayStatus.ToString()),"AdjustScreen");

                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL)
                        {
                            int res = SetRotate(1);
                            LogWriter<LogonDisplayControlForm>.log_info(string.Concat("SetRotate pc-only with result : ",res),"AdjustScreen");
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_FORCE_UINT32)
                        {
                            int cnt = GetMonitorCountByWMISearch();

                            LogWriter<LogonDisplayControlForm>.log_info(string.Concat("GetMonitorCountByWMISearch count:", cnt),"AdjustScreen");

                            if (cnt <= 1)
                            {
                                int res = SetRotate(1);
                                LogWriter<LogonDisplayControlForm>.log_info(string.Concat("SetRotate unknown_display_mode with result :",res),"AdjustScreen");
                            }
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_CLONE)
                        {
                            // The clone setup runs on its own background thread; a false result is
                            // logged and any exception is swallowed.
                            new System.Threading.Thread( new System.Threading.ThreadStart( () => {
                                try
                                {
                                    LogWriter<LogonDisplayControlForm>.log_info("begin setCloneByCUI","AdjustScreen");
                                    if (!CUIWrapperCode.setCloneByCUISystemConfig())
                                    {
                                        LogWriter<LogonDisplayControlForm>.log_info("setCloneByCUISystemConfig failed","AdjustScreen");
                                    }
                                    LogWriter<LogonDisplayControlForm>.log_info("end setCloneByCUI","AdjustScreen");
                                }
                                catch
                                {
                                }
                            } ) ) { IsBackground = true }.Start();
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTEND)
                        {
                            SetRotate(1);
                        }
                        else if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL)
                        {
                            SetRotate(0);
                        }
                    }
                    else
                    {
                        DISPLAYCONFIG_TOPOLOGY_ID displayStatus = WinApi.User_32.Get_Display_State();

                        LogWriter<LogonDisplayControlForm>.log_info(string.Format("displayStatus of tablet : {0}",displayStatus.ToString()),"AdjustScreen");

                        if (displayStatus == DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL)
                        {
                            SetRotate(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter<LogonDisplayControlForm>.log_error(ex.ToString(), ex.HResult, "AdjustScreen");
                }

                LogWriter<LogonDisplayControlForm>.log_info("quit","AdjustScreen");
            }

            /// <summary>
            /// Counts Win32_PnPEntity entries with service "monitor" whose Status is "OK", so
            /// devices reporting another status are left out. Any exception, such as a null Status
            /// or a failed query, returns the count reached so far, which is 0 if the query itself
            /// fails.
            /// </summary>
            private static int GetMonitorCountByWMISearch()
            {
                int count = 0;
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select DeviceID , Status from Win32_PnPEntity where service=\"monitor\""))
                    using (ManagementObjectCollection monitors = searcher.Get())
                    {
                        foreach (ManagementObject info in monitors)
                        {
                            if (info["Status"].ToString() == "OK")
                            {
                                count++;
                            }
                        }
                    }
                }
                catch
                {
                }

                return count;
            }


            /// <param name="rotate">0,2;1,3,Landscape, LandscapeFlipped,Portrait Down,Portrait</param>
            private static int SetRotate(uint rotate)
            {
                // The result is -105 when no change is attempted, and otherwise whatever
                // ChangeDisplaySettings returns.
                int res;

                WinApi.DEVMODE devMode = new WinApi.DEVMODE();

                // With a null device name this reads the primary display, and -1 asks for its
                // current mode. A nonzero result means success. If the read fails or the
                // orientation already equals rotate, nothing is changed.
                if (WinApi.User_32.EnumDisplaySettings(null, -1, ref devMode) != 0 && devMode.dmDisplayOrientation != rotate)
                {
                    // Values 0 and 2 are landscape and 1 and 3 are portrait, so width and height
                    // swap only when crossing groups. Example: 1920x1080 at 0 with rotate 1
                    // becomes 1080x1920 at 1. Going from 1 to 3 keeps the size.
                    if ((rotate == 0 || rotate == 2) && (devMode.dmDisplayOrientation == 1 || devMode.dmDisplayOrientation == 3) || (rotate == 1 || rotate == 3) && (devMode.dmDisplayOrientation == 0 || devMode.dmDisplayOrientation == 2))
                    {
                        uint height = devMode.dmPelsHeight;
                        devMode.dmPelsHeight = devMode.dmPelsWidth;
                        devMode.dmPelsWidth = height;
                    }
                    devMode.dmDisplayOrientation = rotate;
                    // Flags 0 apply the mode for the running session only. The result is the
                    // ChangeDisplaySettings code, so 0 means success.
                    res = WinApi.User_32.ChangeDisplaySettings(ref devMode, 0);
                }
                else
                {
                    res = -105;
                }

                return res;
            }

            //To target .netframework 4.0 , use p/invoke
            [DllImport("user32", EntryPoint = "GetSystemMetrics")]
            internal static extern int GetSystemMetrics(int n);

            /// <summary>
            /// Maps the slate metric to "SlateMode" when it is 0 and to the laptop keyword
            /// otherwise. These are the only two values _currentDeviceStatus receives from the
            /// system.
            /// </summary>
            private string GetCONVERTIBLESLATEMODEStatus()
            {
                //SM_CONVERTIBLESLATEMODE 8195 GetSystemMetrics 
                bool isOnSlate = (GetSystemMetrics(SM_CONVERTIBLESLATEMODE) == 0);

                if (isOnSlate)
                {
                    return "SlateMode";
                }
                else
                {
                    return LogonDisplayControlForm._laptopModeKeyword;
                }
            }

            /// <summary>
            /// On WM_SETTINGCHANGE, re-reads the slate mode through the CurrentDeviceStatus setter,
            /// which rotates only on a switch into laptop mode. Every message, handled or not, is
            /// still passed to the base WndProc.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_SETTINGCHANGE:
                        {
                            string changePart = "Unknown";

                            try
                            {
                                // lParam may point to a string naming the changed setting or may
                                // be zero. A zero pointer yields null, which string.Format logs as
                                // empty text.
                                changePart = Marshal.PtrToStringAuto(m.LParam);
                            }
                            catch
                            {
                            }

                            LogWriter<LogonDisplayControlForm>.log_info(string.Format("Enter WM_SETTINGCHANGE Event with changePart : {0}",changePart), "WndProc");

                            try
                            {
                                //mode
                                this.CurrentDeviceStatus = GetCONVERTIBLESLATEMODEStatus();
                            }
                            catch
                            {
                            }
                        }
                        break;
                    default:
                        break;
                }

                base.WndProc(ref m);
            }

            /// <summary>
            /// SystemEvents is static and holds delegates to this form, so without removing them
            /// the form stays reachable and its handlers keep firing. New delegate instances remove
            /// the originals because delegate equality compares target and method.
            /// </summary>
            protected override void OnClosed(EventArgs e)
            {
                LogWriter<LogonDisplayControlForm>.log_info("enter", "OnClosed");
                Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(SystemEvents_DisplaySettingsChanged);
                Microsoft.Win32.SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                LogWriter<LogonDisplayControlForm>.log_info("quit", "OnClosed");
                base.OnClosed(e);
            }


            /// <summary>
            /// Appends a timestamped line to ServiceLog plus sessionID plus .txt under the public
            /// AppName folder. The file is recreated empty when it is missing or larger than
            /// 4,000,000 bytes; the create argument is replaced by that rule. Any I/O error is
            /// swallowed.
            /// </summary>
            public static void ShowLog(string message, string sessionID, bool create)
            {
                String path = string.Format(@"C:\Users\Public\{0}", AppName);

                try
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    create = false;

                    FileInfo fi = new FileInfo(path + @"\ServiceLog" + sessionID + ".txt");
                    

                    if (!fi.Exists || fi.Length > 4000000)
                    {
                        create = true;
                    }
                    FileStream fs = new FileStream(path + @"\ServiceLog" + sessionID + ".txt", create ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write);

                    using (StreamWriter strm = new StreamWriter(fs))
                    {
                        // With OpenOrCreate the stream starts at offset 0, so seeking to the end
                        // makes the write an append.
                        strm.BaseStream.Seek(0, SeekOrigin.End);

                        // The trailing "\n" plus WriteLine's own newline leaves a line break
                        // between entries.
                        strm.WriteLine(message + "    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n");

                        strm.Flush();

                        strm.Close();
                    }
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
