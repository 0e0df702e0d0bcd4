/*
 * Keeps the current presenter settings, sends them through WM_COPYDATA to the top-level window of
 * class ULTIMATEPRESENTER, and saves or loads them as an XML file. Setting Config stores the
 * value, raises update_flag, shortens the wait to 1000 ms and pulses syncUpdateConfig. The
 * background Eventloop, started by the constructor, wakes on that pulse or on timeout and sends
 * the settings while the flag is up. After a successful send the flag is cleared and the wait
 * grows to 30000 ms; a missing window or a failed send leaves the flag set, so the next wake
 * retries. Stop asks those windows to close and ends the loop.
 */
using System;

using System.Diagnostics;

using System.IO;

using System.Runtime.InteropServices;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

using System.Windows.Threading;

using System.Windows;

using System.Xml;

using System.Xml.Serialization;

using WindowsInput;



namespace ElreVan

{

    class UltimatePresenterManager

    {

        /// <summary>
        /// Guarded by current_config_lock; read and written only through Config.
        /// </summary>
        private PresenterConfig current_config;

        /// <summary>
        /// Used only as a lock object guarding update_flag and update_config_waiting_time.
        /// </summary>
        private readonly Mutex update_flag_mutex = new Mutex();

        /// <summary>
        /// True while a config change still has to be sent to the presenter window.
        /// </summary>
        private bool update_flag;

        /// <summary>
        /// Cleared by Stop under syncUpdateConfig; Eventloop checks it before and after each wait.
        /// </summary>
        private bool running;

        /// <summary>
        /// Monitor object that Eventloop waits on and that Config and Stop pulse.
        /// </summary>
        private readonly object syncUpdateConfig = new object();

        /// <summary>
        /// Milliseconds Eventloop waits between checks: 1000 while a send is pending, 30000 after a
        /// success.
        /// </summary>
        private int update_config_waiting_time;

        private readonly object current_config_lock = new object();



        private const uint WM_COPYDATA = 0x004A;

        private const int WM_CLOSE = 0x10;

        private const int ERROR_TIMEOUT = 1460;

        private const int ERROR_SUCCESS = 0;

        private const uint SMTO_BLOCK = 0x0001;


        public UltimatePresenterManager()
        {
            update_flag = false;

            running = true;

            update_config_waiting_time = 1000;



            // Starting values, used until LoadConfig or a caller replaces Config.
            var default_config = new PresenterConfig()
            {
                fileName = EnvironmentHelper.ElrevanProfilePath() + "\\Icons\\spot12.png",
                spotSize = SPOT_SIZE.MIDDLE,
                projectionType = PROJECTION_TYPE.BIG_ROOM,
                desktop = PRESENT_DESKTOP.AUTO,
                bKey = B_KEY_FUNCTION.BKEY,
            };

            // The loop starts before Config is set. If the setter's pulse comes before the loop is
            // waiting, the raised flag is still seen when the 1000 ms wait times out.
            Task.Run(() => { this.Eventloop(); });

            this.Config = default_config;

        }



        private void Eventloop()
        {

            while (running)

            {

                lock (syncUpdateConfig)

                {

                    // Wait gives up syncUpdateConfig until a pulse or the timeout, then takes it
                    // back. The rest of the body therefore runs with the lock held, and a setter's
                    // pulse waits until the loop is waiting again.
                    Monitor.Wait(syncUpdateConfig, update_config_waiting_time);



                    // Lets Stop end the loop without one more send.
                    if (!running) { break; }

                    lock (update_flag_mutex)

                    {

                        if (update_flag)

                        {

                            IntPtr ult_wnd = FindWindow("ULTIMATEPRESENTER", null);

                            if(ult_wnd == IntPtr.Zero)
                            {

                                LogManager.Instance.WriteLogLine("Can't find UltimatePresenter", LogLevel.ERROR);
                                // The flag stays set, and while it is set the wait is 1000 ms, so
                                // the send is retried about a second later.
                                continue;

                            }



                            // The config is marshalled into unmanaged memory so its bytes can
                            // travel in the COPYDATASTRUCT.
                            int MyStructSize = Marshal.SizeOf(typeof(PresenterConfig));

                            IntPtr pMyStruct = Marshal.AllocHGlobal(MyStructSize);

                            COPYDATASTRUCT cds = new COPYDATASTRUCT();
                            try
                            {

                                // 4660 is config setting
                                cds.dwData = (IntPtr)0x00001234;



                                // cbData tells the receiving window how many bytes lpData points
                                // to.
                                cds.cbData = MyStructSize;


                                Marshal.StructureToPtr(Config, pMyStruct, true);

                                cds.lpData = pMyStruct;


                                // Receives the value the receiving window's handler returns for
                                // WM_COPYDATA.
                                IntPtr rnt = new IntPtr();



                                // SMTO_BLOCK holds this thread for up to 2000 ms waiting for the
                                // reply. wParam carries this process's main window handle, and a
                                // zero return means failure or timeout.
                                if (SendMessageTimeout(ult_wnd, WM_COPYDATA, Process.GetCurrentProcess().MainWindowHandle, ref cds,
                                    SMTO_BLOCK, 2000, out rnt) == IntPtr.Zero)
                                {

                                    // Readable because the import sets SetLastError.
                                    int errorCode = Marshal.GetLastWin32Error();

                                    switch (errorCode)

                                    {

                                        case ERROR_TIMEOUT:

                                            LogManager.Instance.WriteLogLine("Send setting to UltimatePresenter reached timeout", LogLevel.WARNING);

                                            break;

                                        default:

                                            LogManager.Instance.WriteLogLine("Send setting to UltimatePresenter reached unknown error, errno = " + errorCode, LogLevel.WARNING);

                                            break;

                                    }

                                    // Leaves update_flag set for a retry; the finally block still
                                    // frees the buffer on this path.
                                    continue;
                                }

                                LogManager.Instance.WriteLogLine(
                                    "Send setting to UltimatePresenter, rnt=" + rnt
                                    + ", BKEY:" + Config.bKey
                                    + ", PRESENT DESKTOP: " + Config.desktop
                                    + ", FILENAME: " + Config.fileName
                                    + ", PROJECT TYPE: " + Config.projectionType
                                    + ", SPOT SIZE: " + Config.spotSize

                                    );



                            }

                            finally

                            {



                                Marshal.FreeHGlobal(pMyStruct);



                            }



                            // Cleared only after a successful send; with nothing pending, the loop
                            // then wakes every 30 seconds unless Config is set.
                            update_flag = false;

                            update_config_waiting_time = 30000;



                        }



                    }

                }

            }



        }



        /// <summary>
        /// Starts the program at EnvironmentHelper.UltimatePresenterPath and returns without
        /// waiting for it.
        /// </summary>
        private static Process LaunchUltimatePresenter()
        {
            Process process = new Process();
            process.StartInfo.FileName = EnvironmentHelper.UltimatePresenterPath();
            process.Start();
            return process;
        }

        public void Stop()
        {
            try
            {
                LogManager.Instance.WriteLogLine("Try to terminate UltimatePresenter", LogLevel.INFO);
                // Only posts WM_CLOSE, so the windows may still be open when this returns.
                KillAllUltimatePresenter();
                LogManager.Instance.WriteLogLine("UltimatePresenter terminated", LogLevel.INFO);

                // Changed under syncUpdateConfig so the change can't slip between the loop's check
                // and its Wait; the pulse wakes a waiting loop at once.
                lock (syncUpdateConfig)
                {
                    running = false;
                    Monitor.Pulse(syncUpdateConfig);
                }
            }
            catch (InvalidOperationException)
            {
                LogManager.Instance.WriteLogLine("UltimatePresenter already terminated", LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Writes one device element holding the five settings, as enum names plus the pointer
        /// path. Any exception is logged and not rethrown, so the caller doesn't learn that a save
        /// failed.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                if (!Directory.Exists(EnvironmentHelper.ElrevanAppDataPath()))
                {
                    Directory.CreateDirectory(EnvironmentHelper.ElrevanAppDataPath());
                }

                // Creating the writer replaces any existing settings.xml.
                XmlWriter writer = XmlWriter.Create(EnvironmentHelper.ElrevanAppDataPath() + "\\settings.xml");

                writer.WriteStartDocument();
                writer.WriteStartElement("devices");
                writer.WriteStartElement("device");
                writer.WriteAttributeString("id", "k75233");

                // The enum names written here are what LoadConfig passes back to Enum.Parse.
                writer.WriteElementString("bkey", Config.bKey.ToString());
                writer.WriteElementString("desktop", Config.desktop.ToString());
                writer.WriteElementString("projection_type", Config.projectionType.ToString());
                writer.WriteElementString("spot_size", Config.spotSize.ToString());
                writer.WriteElementString("pointer", Config.fileName);

                writer.WriteEndElement(); // end device
                writer.WriteEndElement(); // end devices
                writer.WriteEndDocument();

                writer.Close();
            }
            catch (UnauthorizedAccessException ue)
            {
                LogManager.Instance.WriteLogLine(ue.Message, LogLevel.ERROR);
            }
            catch (Exception e)
            {
                LogManager.Instance.WriteLogLine(e.Message, LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Returns false only when settings.xml is missing; a file whose root isn't devices still
        /// returns true, with Config unchanged.
        /// </summary>
        public bool LoadConfig()
        {
            if (!File.Exists(EnvironmentHelper.ElrevanAppDataPath() + "\\settings.xml"))
            {
                return false;
            }

            XmlReader reader = XmlReader.Create(EnvironmentHelper.ElrevanAppDataPath() + "\\settings.xml");
            // Elements absent from the file keep PresenterConfig's own defaults, not the ones the
            // constructor sets.
            PresenterConfig config = new PresenterConfig();

            // parse XML
            reader.MoveToContent();

            if (reader.Name == "devices")
            {
                reader.ReadStartElement();
                reader.MoveToContent();

                // Every device element is read into the same config, so when there are several,
                // later values win.
                while (reader.Name == "device")
                {
                    string id = reader.GetAttribute("id");
                    reader.ReadStartElement();
                    reader.MoveToContent();

                    // Runs until the reader sits on the closing device tag, whose Name is also
                    // device.
                    while (reader.Name != "device")
                    {
                        switch (reader.Name)
                        {
                            // Example: for <bkey>BKEY</bkey>, ReadStartElement passes the start
                            // tag, ReadContentAsString gives BKEY, Enum.Parse maps it to
                            // B_KEY_FUNCTION.BKEY, and ReadEndElement leaves the reader on the
                            // next child. A name not in the enum makes Enum.Parse throw out of
                            // this method.
                            case "bkey":
                                reader.ReadStartElement();
                                config.bKey = (B_KEY_FUNCTION)Enum.Parse(typeof(B_KEY_FUNCTION), reader.ReadContentAsString());
                                reader.ReadEndElement();
                                break;
                            case "desktop":
                                reader.ReadStartElement();
                                config.desktop = (PRESENT_DESKTOP)Enum.Parse(typeof(PRESENT_DESKTOP), reader.ReadContentAsString());
                                reader.ReadEndElement();
                                break;
                            case "projection_type":
                                reader.ReadStartElement();
                                config.projectionType = (PROJECTION_TYPE)Enum.Parse(typeof(PROJECTION_TYPE), reader.ReadContentAsString());
                                reader.ReadEndElement();
                                break;
                            case "pointer":
                                reader.ReadStartElement();
                                config.fileName = reader.ReadContentAsString();
                                reader.ReadEndElement();
                                break;
                            case "spot_size":
                                reader.ReadStartElement();
                                config.spotSize = (SPOT_SIZE)Enum.Parse(typeof(SPOT_SIZE), reader.ReadContentAsString());
                                reader.ReadEndElement();
                                break;
                            default:
                                // Whitespace and unknown elements are passed over.
                                reader.Skip();
                                break;
                        }
                    }

                    reader.ReadEndElement();
                }

                // Assigning Config also queues a send of the loaded settings to the presenter
                // window.
                Config = config;
                reader.ReadEndElement();
            }

            reader.Close();
            return true;
        }

        /// <summary>
        /// Sends a WM_COPYDATA carrying only a request code and no data. Nothing happens if no such
        /// window exists, and the reply is ignored.
        /// </summary>
        public void RequestDeviceInfo()
        {
            IntPtr wnd = FindWindow("ULTIMATEPRESENTER", null);
            if (wnd != IntPtr.Zero)
            {
                COPYDATASTRUCT cds = new COPYDATASTRUCT();
                cds.dwData = (IntPtr)0x0004;
                cds.cbData = 0;
                cds.lpData = IntPtr.Zero;
                IntPtr rnt = new IntPtr();
                SendMessageTimeout(wnd, WM_COPYDATA, Process.GetCurrentProcess().MainWindowHandle, ref cds, SMTO_BLOCK, 2000, out rnt);
            }
        }

        /// <summary>
        /// Same pattern as RequestDeviceInfo with a different request code; blocks the caller for
        /// up to 2000 ms.
        /// </summary>
        public static void RequestFrimwareUpdate()
        {
            IntPtr wnd = FindWindow("ULTIMATEPRESENTER", null);
            if (wnd != IntPtr.Zero)
            {
                COPYDATASTRUCT cds = new COPYDATASTRUCT();
                cds.dwData = (IntPtr)0x0006;
                cds.cbData = 0;
                cds.lpData = IntPtr.Zero;
                IntPtr rnt = new IntPtr();
                SendMessageTimeout(wnd, WM_COPYDATA, Process.GetCurrentProcess().MainWindowHandle, ref cds, SMTO_BLOCK, 2000, out rnt);
            }
        }



        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT cds);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, ref COPYDATASTRUCT cds, uint fuFlags, uint uTimeout, out IntPtr rnt);

        //from PInvoke.net
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Visits every top-level window and posts WM_CLOSE to each one whose class name is exactly
        /// ULTIMATEPRESENTER. Returning true from the callback keeps the enumeration going to the
        /// end.
        /// </summary>
        public static void KillAllUltimatePresenter()
        {
            EnumWindows(delegate (IntPtr hwnd, int lParam)
            {
                StringBuilder sb = null;

                try
                {
                    int length = 1000;
                    // The capacity leaves room for the length passed to GetClassName.
                    sb = new StringBuilder("", length + 5);

                    GetClassName(hwnd, sb, length + 2);
                    if (!String.IsNullOrEmpty(sb.ToString()))
                    {
                        if (sb.ToString() == "ULTIMATEPRESENTER")
                            PostMessage(hwnd, WM_CLOSE, 0, 0);
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.WriteLogLine(e.Message, LogLevel.ERROR);
                }
                finally
                {
                    sb = null;
                }

                return true;
            }, 0);

        }

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsCallback cb, int lParam);

        [DllImport("user32.dll")]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder class_name, int length);

        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// The getter and setter take each lock on its own and never nest them. So the setter can't
        /// deadlock with Eventloop, which takes current_config_lock inside its two other locks.
        /// </summary>
        public PresenterConfig Config
        {
            get
            {
                lock (current_config_lock)
                {
                    return current_config;
                }

            }
            set
            {
                lock (current_config_lock)
                {
                    current_config = value;
                }

                lock (update_flag_mutex)

                {

                    // Reset to 1000 ms so a failed send of this value is retried quickly.
                    update_flag = true;

                    update_config_waiting_time = 1000;

                }



                lock (syncUpdateConfig)

                {

                    // Wakes Eventloop early; because the loop holds syncUpdateConfig otherwise,
                    // this only goes through once the loop is back in Wait.
                    Monitor.Pulse(syncUpdateConfig);



                }

            }

        }

        /// <summary>
        /// Return false to stop EnumWindows early.
        /// </summary>
        public delegate bool EnumWindowsCallback(IntPtr hwnd, int lParam);

    }

}
