/*
 * Runs a fixed chain of prerequisite installs from a small topmost window docked at the bottom
 * right of the work area. A 100 ms DispatcherTimer polls Downloadinfo and, whenever finish is
 * true, starts the step named by ser: 0 for .NET Framework, 1 for the USB driver, 2 for the C++
 * runtime. Any other value stops the timer and closes the window. Each step skips what is already
 * installed, runs an installer already saved in the Presenter folder, or downloads it through the
 * shared Updater while showing progress. Every path ends in DninfoNextProgram, which sets finish
 * and increments ser so the next tick moves on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using PresenterDownloadDriver.Updater;
using System.Windows.Interop;

namespace PresenterDownloadDriver.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Progress of the install chain: ser is the current step, finish true lets the timer start
        /// that step, and start marks a step in progress. The constructor always sets finish true,
        /// so step 0 begins on the first tick.
        /// </summary>
        public struct dninfo
        {
            public bool start;
            public bool finish;
            public int ser;
            public dninfo(int ser, bool start)
            {
                this.start = start;
                this.ser = ser;
                this.finish = true;
            }
        }
        private static object m_Mutex = new Object();
        private string Path_APP_Download = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Presenter";
        private DispatcherTimer TimeoutTimer;
        private string downloadDotNetUrl = "https://downloads.example/ndp48web.exe";
        private string downloadCplusRuntimeUrl = "https://downloads.example/vc_redist.x64.exe";
        private string downloadCplusRuntimeX86Url = "https://downloads.example/vc_redist.x86.exe";
        private string downloadWin10USBDriver = "https://downloads.example/Presenter_driver_win10.exe";
        private string downloadWin78USBDriver = "https://downloads.example/Presenter_driver_win7_8.exe";

        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        public dninfo Downloadinfo = new dninfo(0, false);
        private string SavedAppPathName;
        /// <summary>
        /// File name of the current step's installer, set at the start of each step and read again
        /// when the delayed tick runs it.
        /// </summary>
        private string downloadfilename;

        public MainWindow()
        {
            this.InitializeComponent();

            // Setting Left to the work-area width places the window just beyond the right edge,
            // out of view until ShowWnd moves it in; Top aligns the window's bottom with the
            // bottom of the work area.
            this.Left = SystemParameters.WorkArea.Width;
            this.Top = SystemParameters.WorkArea.Height - this.Height;
            this.Topmost = true;
            this.ShowInTaskbar = false;

            this.MainWndTitle.Content = StaticMethods.GetResource("MainWndTitle");
            this.DeviceWarning.Text = StaticMethods.GetResource("WarningUnknowDevice");
            // When StaticMethods.GarnozoPing returns false, the user is warned and the program
            // exits, returning before the folder and the polling timer are set up.
            if (StaticMethods.GarnozoPing() == false)
            {
                MessageBox.Show(StaticMethods.GetResource("WarningUnConnInternet"));
                Trace.WriteLine("can not connect to Inernet.");
                StaticMethods.ExitProgram();
                return;
            }

            if (!System.IO.Directory.Exists(Path_APP_Download))
            {
                System.IO.Directory.CreateDirectory(Path_APP_Download);
            }

            TimeoutTimer = new DispatcherTimer();
            //Timeout使用timer实现, 
            TimeoutTimer.Tick += new EventHandler(TimeoutHandler);
            TimeoutTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            TimeoutTimer.Start();
            //开始定时器
            this.Loaded += MainLoaded;
        }

        private void MainLoaded(object sender, EventArgs e)
        {
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }
        /// <summary>
        /// Returns zero without setting handled, so every message continues to the window's normal
        /// processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            return IntPtr.Zero;
        }

        public void DninfoNextProgram()
        {
            Downloadinfo.finish = true;
            Downloadinfo.start = false;
            Downloadinfo.ser++;
        }
        public void HideWnd()
        {
            this.Left = SystemParameters.WorkArea.Width;
            this.Visibility = Visibility.Hidden;

        }
        public void ShowWnd(string title)
        {
            this.MainWndTitle.Content = title;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
            this.Visibility = Visibility.Visible;

        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Setting finish false first keeps the polling timer from starting another step until this
        /// download ends.
        /// </summary>
        void DownloadFromURLAndRun(string title, string downloadUrl, string SavedAppPathName)
        {
            Downloadinfo.finish = false;
            Downloadinfo.start = true;

            Updater.Updater.Instance.UpdateEvent += UpdateEvent;
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            PGBarDownload.Minimum = 0;
            PGBarDownload.Maximum = 100;
            PGBarDownload.Value = 0;
            DeviceWarning.Visibility = Visibility.Hidden;
            PGBarDownload.Visibility = Visibility.Visible;

            ShowWnd(title);
            Updater.Updater.Instance.DownloadURLFile(downloadUrl, SavedAppPathName);
        }
        public void DownloadDotnet45()
        {
            downloadfilename = "net48WebInstaller.exe";
            // When StaticMethods.GetDotNetVersion("4.5") returns true, the step is skipped;
            // otherwise a file already saved under the same name is run as is instead of being
            // downloaded again.
            if (StaticMethods.GetDotNetVersion("4.5") == true)
            {
                DninfoNextProgram();
            }
            else
            {
                SavedAppPathName = Path_APP_Download + "\\" + downloadfilename;// of the file after downloaded. 
                if (System.IO.File.Exists(SavedAppPathName))
                {
                    StaticMethods.ExecuteAPP(Path_APP_Download, downloadfilename);
                    DninfoNextProgram();
                    return;
                }
                // The download is queued on the dispatcher rather than started here, so the
                // current timer tick returns first.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DownloadFromURLAndRun("download .netframework 4.8", downloadDotNetUrl, SavedAppPathName);
                }));
            }
        }

        public void DownloadUSBDriver()
        {
            // 先判断eFollowerMain.dll是否已经存在
            string[] filepaths = null;
            downloadfilename = "presenterdriver.exe";
            try
            {
                // Searches every folder under the driver store; if the search throws, filepaths
                // stays null and is treated like no match.
                filepaths = System.IO.Directory.GetFiles(@"c:\windows\system32\driverstore", "eFollowerMain.dll",System.IO.SearchOption.AllDirectories);
            }
            catch (Exception)
            {

            }
            // The driver is downloaded only when the DLL is in neither System32 nor the driver
            // store.
            if ((System.IO.File.Exists(@"c:\windows\system32\eFollowerMain.dll") == false) && (filepaths == null || filepaths.Length == 0))
            {
                string downloadurl;
                // Major version 10 selects the Windows 10 package; every other version gets the
                // Windows 7/8 package.
                if (Environment.OSVersion.Version.Major == 10)
                    downloadurl = downloadWin10USBDriver;
                else
                    downloadurl = downloadWin78USBDriver;

                SavedAppPathName = Path_APP_Download + "\\" + downloadfilename;// of the file after downloaded. 
                if (System.IO.File.Exists(SavedAppPathName))
                {
                    StaticMethods.ExecuteAPP(Path_APP_Download, downloadfilename);
                    DninfoNextProgram();
                    return;
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DownloadFromURLAndRun("download usb driver", downloadurl, SavedAppPathName);
                }));
            }
            else
            {
                DninfoNextProgram();
            }
        }

        public void DownloadCPlusRuntimeLib()
        {
            downloadfilename = "vc_redist.exe";
            // The runtime is fetched only when vcruntime140.dll exists in neither SysWOW64 nor
            // System32.
            if ((System.IO.File.Exists(@"c:\windows\sysWoW64\vcruntime140.dll") == false) && (System.IO.File.Exists(@"c:\windows\system32\vcruntime140.dll") == false))
            {
                string downloadurl;
                // IntPtr.Size is 8 in a 64-bit process, so the package follows this process's
                // bitness rather than the system's.
                if (IntPtr.Size == 8)
                    downloadurl = downloadCplusRuntimeUrl;
                else
                    downloadurl = downloadCplusRuntimeX86Url;

                SavedAppPathName = Path_APP_Download + "\\" + downloadfilename;// of the file after downloaded. 
                if (System.IO.File.Exists(SavedAppPathName))
                {
                    StaticMethods.ExecuteAPP(Path_APP_Download, downloadfilename);
                    DninfoNextProgram();
                    return;
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DownloadFromURLAndRun("download runtime libaray", downloadurl, SavedAppPathName);
                }));
            }
            else
            {
                DninfoNextProgram();
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.Stop();
            // The check on finish keeps the installer from launching once the chain has already
            // moved on; otherwise the step advances, stops listening to the Updater and launches
            // the saved installer.
            if (Downloadinfo.finish == false)
            {
                DninfoNextProgram();
                Updater.Updater.Instance.UpdateEvent -= UpdateEvent;
                StaticMethods.ExecuteAPP(Path_APP_Download, downloadfilename);
            }
        }

        private void UpdateEvent(object sender, UpdaterEventArgs e)
        {
            if (e.Event == UpdaterEvent.DownloadCompleted)
            {
                lock (m_Mutex)
                {
                    // Completion only starts the 500 ms timer; the installer runs on its tick, not
                    // here.
                    dispatcherTimer.Start();
                    if (PGBarDownload.Value != 100)
                    { PGBarDownload.Value = 100; }
                }
            }
            else if (e.Event == UpdaterEvent.DownloadProcess)
            {
                // The bar moves only at multiples of 5 or from 99 up, so 37 is ignored while 40
                // and 99 are shown.
                if ((e.Percent % 5 == 0) || (e.Percent >= 99))
                    PGBarDownload.Value = e.Percent;
            }
            else if (e.Event == UpdaterEvent.DownloadFailed)
            {
                // On failure the partial file is deleted, so a later run does not find it and
                // execute it, and the chain moves on without running an installer.
                System.IO.File.Delete(SavedAppPathName);
                DninfoNextProgram();
                Updater.Updater.Instance.UpdateEvent -= UpdateEvent;
            }
        }

        private void TimeoutHandler(object sender, EventArgs e)
        {
            // A step starts only while finish is true; during a download finish is false, so ticks
            // do nothing.
            if (Downloadinfo.finish == true)
            {
                switch (Downloadinfo.ser)
                {
                    case 0:
                        DownloadDotnet45();
                        break;
                    case 1:
                        DownloadUSBDriver();
                        break;
                    case 2:
                        DownloadCPlusRuntimeLib();
                        break;
                    default:
                        TimeoutTimer.Stop();
                        this.Close();
                        break;
                }
            }
        }


    }
}
