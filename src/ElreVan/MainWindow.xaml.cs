using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ElreVan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml. The window lives for the whole run: its handle gets
    /// the system's device changes and the message of a second start, even while it is hidden.
    /// </summary>
    public partial class MainWindow : Window
    {
        const int WM_DEVICECHANGE = 0x0219;

        const int WM_COPYDATA = 0x004A;

        public MainWindow()
        {
            InitializeComponent();
            Device_listview_panel.ItemsSource = DeviceManager.Instance.Devices;
            DevicelistView.ItemsSource = DeviceManager.Instance.Devices;

            HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle()).AddHook(WndProc);

            USBManager usb_manager = ((App)Application.Current).USBManager;
            usb_manager.Register(new Tuple<int, int>(0x047D, 0x8036), typeof(UltimateReceiver));
            usb_manager.DeviceAttach();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                ((App)Application.Current).USBManager.OnDeviceChanged(wParam.ToInt32());
            }
            else if (msg == WM_COPYDATA)
            {
                COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                if (cds.dwData.ToInt32() == 14649)
                {
                    // A second start asks for the window, as the tray's double-click does.
                    ShowWithUpdateCheck();
                    Activate();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Shows the window, then compares the receiver's published firmware version with the one
        /// downloaded last and, when they differ, downloads the new firmware.
        /// </summary>
        public void ShowWithUpdateCheck()
        {
            Show();

            WebClient web_client = new WebClient();
            web_client.DownloadStringCompleted += (s, e) =>
            {
                web_client.Dispose();
                if (e.Error != null)
                {
                    LogManager.Instance.WriteLogLine("Firmware version check failed: " + e.Error.Message, LogLevel.WARNING);
                    return;
                }

                string version = e.Result.Trim();
                string folder = EnvironmentHelper.ElrevanAppDataPath();
                string version_file = folder + "\\utmdngver.txt";
                if (File.Exists(version_file) && File.ReadAllText(version_file) == version)
                {
                    return;
                }

                Directory.CreateDirectory(folder);
                UpdaterDownladResult result = UpdaterWindow.DownloadFromZip(this, UltimateReceiver.FirmwareUri(),
                    folder + "\\unicorn_dongle.bin");
                if (result == UpdaterDownladResult.Success)
                {
                    File.WriteAllText(version_file, version);
                }
                LogManager.Instance.WriteLogLine("Firmware " + version + " download: " + result);
            };
            web_client.DownloadStringAsync(new Uri(UltimateReceiver.FirmwareVersionUri()));
        }
    }
}
