/*
 * Boots the WPF application: before any window exists it asks for per-monitor DPI awareness, then
 * on startup it reads profile.xml settings, picks a UI language and merges that language's string
 * dictionary, and handles the /minimized, /stop and /dummy arguments. A named mutex decides
 * whether this process is the first; the first one builds the tray icon and the main window, while
 * a later one may notify the running window through WM_COPYDATA and then exits. Language changes
 * go out through LanguageChanged, which keeps the tray menu text in step. The two structs are
 * sequential layouts with fixed-size arrays for marshalled device data.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.IO;


namespace ElreVan
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : System.Windows.Application
   {
   [DllImport("SHCore.dll", SetLastError = true)]
   private static extern bool SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);
   enum PROCESS_DPI_AWARENESS
   {
      Process_DPI_Unaware = 0,
      Process_System_DPI_Aware = 1,
      Process_Per_Monitor_DPI_Aware = 2
   }   

   [DllImport("SHCore.dll", SetLastError = true)]
   private static extern void GetProcessDpiAwareness(IntPtr hprocess, out PROCESS_DPI_AWARENESS awareness);


   /// <summary>
   /// Runs once before the App instance is built, so the DPI mode is set before any window; where
   /// SHCore.dll cannot be loaded the DllNotFoundException is caught and traced, and the DPI mode
   /// stays as it was.
   /// </summary>
   static App()
   {
      try
      {
         SetProcessDpiAwareness(PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);
      }
      catch (System.DllNotFoundException ex)
      {
         Trace.WriteLine("Can't SetProcessDpiAwareness because DllNotFound, ex = " + ex.Message);
      }
   }
   [DllImport("user32.dll", CharSet = CharSet.Auto)]
   public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
   [DllImport("user32.dll", CharSet = CharSet.Auto)]
   public static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPTStr)] string lpClassName, string lpWindowName);

   const int WM_CLOSE = 0x10;

   /// <summary>
   /// The same message value MainWindow's hook listens for; a second start uses it to reach the
   /// first.
   /// </summary>
   const int WM_COPYDATA = 0x00004A;

   /// <summary>
   /// Set by /minimized; when true the first instance starts with only the tray icon and does not
   /// show its window.
   /// </summary>
   public bool Minimized { get; private set; }

   public bool Dummy_flag { get; private set; }

      private System.Windows.Forms.NotifyIcon NotifyIcon;
      /// <summary>
      /// Holds the named mutex for the app's run; initial ownership is requested when it is created
      /// in App_Startup.
      /// </summary>
      private Mutex instance_mutex;
      /// <summary>
      /// True only when this process created the "ElreVan" mutex, i.e. no other instance held it;
      /// written by App_Startup.
      /// </summary>
      public static bool bOnlyOneInstance;

      private App()
      {
         // Hooked in the constructor, before startup runs, so any exception thrown on the UI
         // thread from then on reaches the handler below.
         Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
      }

      void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
      {
         string message = string.Format("An unhandled exception occurred: {0}", e.Exception.Message);
         LogManager.Instance.WriteLogLine(message, LogLevel.CRASH);
         LogManager.Instance.WriteLogLine(e.Exception.StackTrace, LogLevel.CRASH);
         // Marking it handled keeps the process running after the crash log; the failed operation
         // is simply dropped.
         e.Handled = true;
      }

      /// <summary>
      /// Created in App_Startup before the main window, whose constructor reads it to register the
      /// receiver and to pass on device-change messages.
      /// </summary>
      public USBManager USBManager { get; private set; }

      /// <summary>
      /// Filled in App_Startup; FindLanguage searches it, so it must be set before CrrentLanguage
      /// is assigned.
      /// </summary>
      public System.Collections.ObjectModel.ObservableCollection<CultureInfo> Languages { get; protected set; }

      private CultureInfo current_lang_;
      /// <summary>
      /// Maps any culture to a supported one by its first two letters and swaps in that language's
      /// string dictionary, dropping the one merged before. For example zh-HK loads the zh-TW
      /// strings and becomes the zh-TW entry of Languages; en-GB or an unlisted language such as
      /// ru-RU gets no dictionary and becomes en-US, leaving the base strings. A zh tag outside
      /// both inner lists, such as zh-Hans, matches neither case, so the given culture is kept and
      /// nothing is merged. Listeners of LanguageChanged are told at the end.
      /// </summary>
      public CultureInfo CrrentLanguage
      {
         get { return current_lang_; }
         set
         {
            current_lang_ = value;
            if (current_lang_resource != null)
            {
               Resources.MergedDictionaries.Remove(current_lang_resource);
               current_lang_resource = null;
            }
            switch (current_lang_.ToString().Substring(0, 2))
            {
               case "zh":
                  switch (current_lang_.ToString())
                  {
                     case "zh-TW":
                     case "zh-HK":
                     case "zh-MO":
                     case "zh-CHT":
                        current_lang_resource = new ResourceDictionary()
                        {
                           Source = new Uri("Resources\\StringResources_zh-TW.xaml", UriKind.RelativeOrAbsolute)
                        };
                        Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("zh-TW");
                        break;
                     case "zh-CN":
                     case "zh-SG":
                     case "zh-CHS":
                        current_lang_resource = new ResourceDictionary()
                        {
                           Source = new Uri("Resources\\StringResources_zh-CN.xaml", UriKind.RelativeOrAbsolute)
                        };
                        Current.Resources.MergedDictionaries.Add(current_lang_resource);
                        current_lang_ = FindLanguage("zh-CN");
                        break;
                  }
                  break;
               case "ja":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_ja-JP.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("ja-JP");
                  break;
               case "fr":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_fr-FR.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("fr-FR");
                  break;
               case "de":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_de-DE.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("de-DE");
                  break;
               case "it":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_it-IT.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("it-IT");
                  break;
               case "pt":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_pt-PT.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("pt-PT");
                  break;
               case "es":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_es-ES.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("es-ES");
                  break;
               case "nl":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_nl-NL.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("nl-NL");
                  break;
               case "ko":
                  current_lang_resource = new ResourceDictionary()
                  {
                     Source = new Uri("Resources\\StringResources_ko-KR.xaml", UriKind.RelativeOrAbsolute)
                  };
                  Current.Resources.MergedDictionaries.Add(current_lang_resource);
                  current_lang_ = FindLanguage("ko-KR");
                  break;
               case "en":
               default:
                  current_lang_ = FindLanguage("en-US");
                  break;
            }

            // Raised on every assignment, even when the language did not change, so the tray menu
            // and other listeners re-read their strings.
            OnLanguageChanged(new DynamicLanguageEventArgs() { Langurage = current_lang_ });
         }
      }

      /// <summary>
      /// The dictionary this class merged last; kept so the next language change can remove exactly
      /// that one.
      /// </summary>
      ResourceDictionary current_lang_resource = null;

      /// <summary>
      /// Compares against CultureInfo.ToString(), i.e. names like "fr-FR"; returns null when no
      /// entry matches.
      /// </summary>
      private CultureInfo FindLanguage(string lang)
      {
         foreach (CultureInfo culture in Languages)
         {
            if (culture.ToString() == lang)
            {
               return culture;
            }
         }
         return null;
      }

      public bool ExBkeyFunction { get; private set; }

      public bool TestUri { get; private set; }

      /// <summary>
      /// Reads settings from profile.xml in the profile folder into the log level and the two
      /// flags. Defaults come first, so with no file the log level is 0 and both flags are false.
      /// The expected shape is a profile root whose children each hold one integer, e.g.
      /// &lt;profile&gt;&lt;loglevel&gt;3&lt;/loglevel&gt;&lt;testuri&gt;1&lt;/testuri&gt;&lt;/profile&gt;
      /// gives log level 3 and TestUri true.
      /// </summary>
      private void LoadProfile()
      {
         LogManager.Instance.SetLogLevel(0);
         ExBkeyFunction = false;
         TestUri= false;

         try
         {
            if (File.Exists(EnvironmentHelper.ElrevanProfilePath() + "\\profile.xml"))
            {
               using (XmlReader reader = XmlReader.Create(EnvironmentHelper.ElrevanProfilePath() + "\\profile.xml"))
               {
                  reader.MoveToContent();
                  if (reader.Name == "profile")
                  {
                     reader.ReadStartElement();
                     reader.MoveToContent();
                     // Children are read until the reader reaches the closing tag of the root,
                     // whose name is again "profile".
                     while (reader.Name != "profile")
                     {
                        var name = reader.Name;
                        // Steps inside the child so ReadContentAsInt sees its text; ReadEndElement
                        // below then leaves it.
                        reader.ReadStartElement();
                        switch (name)
                        {
                           case "loglevel":
                              LogManager.Instance.SetLogLevel(reader.ReadContentAsInt());
                              break;
                           // Any nonzero value turns the option on, as for testuri; 0 leaves the
                           // default false.
                           case "exbkeyfunction":
                              if (reader.ReadContentAsInt() == 0)
                                 break;
                              ExBkeyFunction = true;
                              break;
                           case "testuri":
                              if(reader.ReadContentAsInt() != 0)
                                 TestUri=true;
                              break;
                        }
                        reader.ReadEndElement();
                        reader.MoveToContent();
                     }
                     reader.ReadEndElement();
                  }
               }
            }
         }
         catch (Exception ex)
         {
            // A malformed file or a non-integer value lands here; the log level goes back to 0,
            // but flags read before the error keep their values.
            LogManager.Instance.SetLogLevel(0);
            LogManager.Instance.WriteLogLine(ex.Message, LogLevel.ERROR);
            LogManager.Instance.WriteLogLine("Parse profile error", LogLevel.ERROR);
         }
      }

      /// <summary>
      /// The same window as Application.MainWindow, kept typed as MainWindow so ShowWithUpdateCheck
      /// can be called on it.
      /// </summary>
      private MainWindow MainWindow2
      { get; set; }

       private void App_Startup(object sender, StartupEventArgs e)
       {
          Minimized = false;
          Dummy_flag = false;
          current_lang_resource = null;
          Trace.WriteLine("[Debug] App_Startup");
         bOnlyOneInstance = false;
          // Requests initial ownership of the mutex named "ElreVan"; bOnlyOneInstance comes back
          // true only when this call created it, so a start while another instance runs sees
          // false.
          instance_mutex = new Mutex(true, "ElreVan", out bOnlyOneInstance);
         this.USBManager = new USBManager();

         // Loaded early so the log level it sets governs the log lines written during the rest of
         // startup.
         LoadProfile();

         Languages = new ObservableCollection<CultureInfo>()
         {
            new CultureInfo("en-US"),
            new CultureInfo("zh-TW"),
            new CultureInfo("ja-JP"),
            new CultureInfo("fr-FR"),
            new CultureInfo("de-DE"),
            new CultureInfo("it-IT"),
            new CultureInfo("pt-PT"),
            new CultureInfo("es-ES"),
            new CultureInfo("nl-NL"),
            new CultureInfo("zh-CN"),
            new CultureInfo("ko-KR"),
         };

         // Must follow the Languages list, since the setter looks up entries in it; the OS UI
         // culture picks the starting language.
         CrrentLanguage = System.Globalization.CultureInfo.CurrentUICulture;

         // command line操作 "ElreVan /minimized" 
         foreach (string str in e.Args) {
            if (str == "/minimized") {
               Minimized = true;
            } else if (str == "/stop") {
               // /stop ends every other process with this name, closes each window of class
               // ULTIMATEPRESENTER, waits five seconds and shuts this process down without
               // creating a tray icon or window.
               Process proc = Process.GetCurrentProcess(); // 取得目前 process 資訊
               foreach (Process process in Process.GetProcessesByName(proc.ProcessName)) { // 取得同名的 process 列表
                  if (process.Id != proc.Id) { // 同名的 process id 不是目前執行的 id， kill 它
                     try {
                        process.Kill();
                     } catch (Exception ex) { // process 可能已經結束或沒有權限，略過它
                        LogManager.Instance.WriteLogLine(ex.Message, LogLevel.WARNING);
                     }
                  }
               }

               IntPtr hwnd;
               // SendMessage waits until the window has handled WM_CLOSE, so FindWindow is asked
               // again until no such window is left.
               while((hwnd = App.FindWindow("ULTIMATEPRESENTER", null)) != IntPtr.Zero) {
                  App.SendMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
               }

               // wait async function finish
               Thread.Sleep(5000);

               // Followed by return so the instance branch below never runs for /stop.
               Shutdown();
               return;
            } else if (str == "/dummy") {
               Dummy_flag = true;
            }
         }

         // Only the first instance gets the tray icon and main window; with /minimized the window
         // is still built, since its constructor hooks device changes and registers the USB
         // receiver, but it is not shown.
         if (bOnlyOneInstance) {
            this.NotifyIcon = new System.Windows.Forms.NotifyIcon();
            Stream iconStream = System.Windows.Application.GetResourceStream(new Uri(@"./Resources/melvebex.ico", UriKind.RelativeOrAbsolute)).Stream;
            ContextMenu NotifyIconMenu = new System.Windows.Forms.ContextMenu();

            // FindResource reads the currently merged language dictionary, so the handler below
            // reloads the text after each language change.
            MenuItem mi = new MenuItem((string)Current.FindResource("str_EXIT"));
            mi.Click += NotifyIcon_exit_Click;
            LanguageChanged += (s, earg) =>
            {
               mi.Text = (string)Current.FindResource("str_EXIT");
            };
            NotifyIconMenu.MenuItems.AddRange(new MenuItem[] { mi });

            // Stored in both properties, so Application.MainWindow and the typed MainWindow2 refer
            // to the same window.
            this.MainWindow = MainWindow2 = new MainWindow();
            NotifyIcon.ContextMenu = NotifyIconMenu;
            NotifyIcon.Icon = new Icon(iconStream);

            NotifyIcon.DoubleClick += NotifyIcon_DoubleClick;
            NotifyIcon.Visible = true;
            if (!Minimized) {
               MainWindow2.ShowWithUpdateCheck();
            }
         } else {
            {
               // notify original instance
               int ktgpid = Melvebex.UltimatePresenter.Instance.getpid();
               Console.WriteLine("the ktgpid is {0}",ktgpid);
               // With a zero pid the running instance is not notified and this process just exits.
               if (ktgpid !=0){
                  Console.WriteLine("the ktgpid is {0}", ktgpid);
                  // ktgpid is a process id, not a window: the message goes to the running
                  // instance's main window, found by its title.
                  IntPtr hWnd = FindWindow(null, "ElreVan");
                  if (hWnd != IntPtr.Zero) {
                     // WM_COPYDATA's lParam must point to a COPYDATASTRUCT in unmanaged memory;
                     // SendMessage blocks until the receiver returns, so the block can be freed
                     // right after in finally.
                     IntPtr ptrCopyData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
                     COPYDATASTRUCT cds = new COPYDATASTRUCT();
                     try {
                        // The marker MainWindow's hook compares against; no payload follows, so
                        // lpData is zero and cbData is 0.
                        cds.dwData = new IntPtr(14649);
                        cds.lpData = new IntPtr(0);
                        cds.cbData = 0;
                        Marshal.StructureToPtr(cds, ptrCopyData, true);
                        SendMessage(hWnd, App.WM_COPYDATA, IntPtr.Zero, ptrCopyData);
                     } finally {
                        Marshal.FreeHGlobal(ptrCopyData);
                     }
                  }
                  LogManager.Instance.WriteLogLine("Already has a instance is running", LogLevel.WARNING);
                  System.Threading.Thread.Sleep(1);
                  // Environment.Exit ends the process at once, without the normal WPF shutdown, so
                  // OnExit does not run.
                  Environment.Exit(1);
                  return;
               }
               else{
                  
               Trace.WriteLine("[Debug] exit");
               System.Threading.Thread.Sleep(1);
               Environment.Exit(1);
               }
            }
         }
      }
        protected override void OnExit(ExitEventArgs e)
        {
            // NotifyIcon is null in a second instance or after /stop; hiding it first removes the
            // tray icon before the object is released.
            if (NotifyIcon != null) {
               NotifyIcon.Visible = false;
               NotifyIcon.Dispose();
            }
        }
      /// <summary>
      /// Brings back the window from the tray and, through ShowWithUpdateCheck, starts a new
      /// firmware version check on each double-click.
      /// </summary>
      void NotifyIcon_DoubleClick(object sender, EventArgs e)
      {
         MainWindow2.ShowWithUpdateCheck();
         this.MainWindow.Activate();
      }
      void NotifyIcon_exit_Click(object sender, EventArgs e)
      {
         // Ends the app through the normal WPF path, so OnExit runs and removes the tray icon.
         Current.Shutdown();
       }

       // Events to submit for a Langurage
       public event EventHandler<DynamicLanguageEventArgs> LanguageChanged;

       // Raise the LanguageChanged
       public void OnLanguageChanged(DynamicLanguageEventArgs e)
       {
           // Checked because an event with no subscribers is null.
           if (LanguageChanged != null)
               LanguageChanged(this, e);
       }
   }

   public class DynamicLanguageEventArgs : EventArgs
   {
      /// <summary>
      /// The resolved language, which may differ from the one assigned, e.g. en-US for en-GB.
      /// </summary>
      public CultureInfo Langurage { get; set; }

      public DynamicLanguageEventArgs()
      {
      }
   }

   /// <summary>
   /// Sequential layout with ByValArray fields gives a fixed-size native block: 8 bytes, 2 uints, 8
   /// bytes, then the scalars, padded as the marshaller aligns them.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   public struct PresenterInfoCopydataStruct
   {
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public byte[] ktgPID;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
      public uint[] device_id;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public byte[] firmware_version;
      public byte gasguage;
      public int ktg_request;
      public int ktg_response;
      public DeviceConnectedStatus status;

      public string GetFirmwareVersion()
      {
         // All 8 bytes are decoded, so unused zero bytes show up as '\0' characters in the string.
         return System.Text.Encoding.ASCII.GetString(firmware_version);
      }
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct ReceiverInfoCopydataStruct
   {
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public byte[] ktgPID;
      /// <summary>
      /// Five device ids here against two in PresenterInfoCopydataStruct, so the two native layouts
      /// differ in size.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
      public uint[] device_id;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public byte[] firmware_version;
      public string GetFirmwareVersion()
      {
         // As in PresenterInfoCopydataStruct, all 8 bytes are decoded, trailing zero bytes
         // included.
         return System.Text.Encoding.ASCII.GetString(firmware_version);
      }
   }
}
