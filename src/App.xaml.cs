/*
 * Starts the media viewer as a single instance. The constructor checks that the media libraries
 * load from the module folder and reads language and theme switches from the command line before
 * loading XAML resources. OnLaunched uses a named mutex and an app-instance key, so a second
 * launch forwards its activation to the running instance and ends itself, while the first launch
 * runs AppsRun. AppsRun resolves the work folder, registers the argument protocol, records which
 * companion apps are present in the appsType flags, loads settings and opens the main window.
 * Closing that window empties the Temp folder and closes the mutex.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Windows.Storage;
using MediaLibrary;
using WinUILibrary;

namespace MediaViewer
{
    using Microsoft.UI.Xaml.Media.Imaging;
    using Microsoft.Windows.AppLifecycle;
    using System.IO;

    using static WinUILibrary.Win32API;

    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Assigned only in AppsRun; MainInstance_Activated uses a null-conditional call, so an
        /// activation that arrives before then is ignored.
        /// </summary>
        private Window m_window = null!;
        /// <summary>
        /// Set when the media libraries are missing: only the error window stays, and OnLaunched
        /// starts nothing.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Created as initially owned when the class is first used, under a name scoped to the
        /// session by the Local\ prefix. If another process created it first, this process does not
        /// own it, so the zero-timeout WaitOne in OnLaunched returns false.
        /// </summary>
        private static readonly System.Threading.Mutex _mutex = new System.Threading.Mutex(true, "Local\\" + AppInstanceID);

        /// <summary>
        /// Bit flags that AppsRun combines with |=; each detected companion app adds one flag to
        /// the starting value.
        /// </summary>
        public static AppsType appsType { get; private set; } = AppsType.Unknown;

        /// <summary>
        /// アルバムのサムネ画像
        /// </summary>
        public static BitmapImage NoAlbumImage
        {
            get; private set;
        }

        public static string WorkFolder
        { get; private set; } = string.Empty;

        /// <summary>
        /// ストア起動
        /// </summary>
        public static bool StoreApp
        { get; private set; } = false;

        /// <summary>
        /// ウインドウタイトル名
        /// </summary>
        public const string Title = "File binder";

        /// <summary>
        /// The value 2 means no switch was given; /dark sets 0, /light 1 and /def -1, and only 0
        /// and 1 change RequestedTheme.
        /// </summary>
        public static int Theme { get; private set; } = 2;

        private const string AppInstanceID = "MediaViewer_GALRERO";
        /// <summary>
        /// Prefix that ArgumentSplit uses to read arguments; AppsRun registers it without the
        /// trailing colon as the protocol scheme.
        /// </summary>
        private const string ArgsURL = "mediaviewer-args:";

        public App()
        {
            // When the module path contains this marker, everything from the last backslash on is
            // cut off, so a path ending in \Viewer.exe becomes its folder; otherwise file stays as
            // returned.
            if (WinUILibrary.Libs.GetModulePath(out string file) && file != null && 0 < file.IndexOf("tqgmyf38yc6k0")) {
                int index = file.LastIndexOf('\\');
                if (0 < index) {
                    file = file[0..index];
                }
            }

            // Without usable media libraries only an error window is shown and initialization
            // stops; InitializeComponent is not called and OnLaunched opens no main window.
            if (file == null || !Media.IsEnable(file)) {
                _stopped = true;
                new WinUILibrary.ErrorWindow(Title, Lang.GetResource("E_DLLS")).Activate();
                return;
            }
            Media.InitPlayer();
            var languages = new[] { "ja-JP", "en-US" };
            var args = Environment.GetCommandLineArgs();
            var language = string.Empty;
            // Later switches override earlier ones, so "/dark /light" leaves Theme at 1; matching
            // ignores case and unknown arguments are skipped.
            foreach (var arg in WinUILibrary.Libs.ArgumentSplit(args, ArgsURL, out _))
            {
                switch (arg.ToLower())
                {
                    case "/ja":
                        language = languages[0];
                        break;
                    case "/en":
                        language = languages[1];
                        break;
                    case "/dark":
                        Theme = 0;
                        break;
                    case "/light":
                        Theme = 1;
                        break;
                    case "/def":
                        Theme = -1;
                        break;
                    default:
                        break;
                };
            }
            // Set before InitializeComponent; the values -1 and 2 leave the system theme in place.
            if (Theme == 0 || Theme == 1) {
                Application.Current.RequestedTheme = Theme == 0
                    ? ApplicationTheme.Dark
                    : ApplicationTheme.Light;
            }
            this.InitializeComponent();

            // With no switch the UI culture is used, and any code not exactly in the list, such as
            // "en-GB" or "fr-FR", falls back to "en-US".
            Lang.Code = string.IsNullOrEmpty(language) ? System.Globalization.CultureInfo.CurrentUICulture.Name : language;
            if (Array.Find(languages, n => n == Lang.Code) == null) {
                Lang.Code = languages[1];
            }
        }

        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            if (_stopped) return;
            // A zero timeout tests for ownership without blocking.
            if (!_mutex.WaitOne(TimeSpan.Zero, true))
            {
                //完全に起動が終わったら、OnActivatedを呼び出すようにお願いして……。
                var arg = AppInstance.GetCurrent().GetActivatedEventArgs();
                // Hands this launch's activation arguments to the instance registered under the
                // key, which raises that instance's Activated event; this process then ends.
                await AppInstance.FindOrRegisterForKey(AppInstanceID).RedirectActivationToAsync(arg);
                Process.GetCurrentProcess().Kill();
                _mutex.Close();
            }
            else
            {
                // Even while holding the mutex, this process may not own the key registration; in
                // that case it redirects the same way.
                var thisInstance = AppInstance.FindOrRegisterForKey(AppInstanceID);

                if (!thisInstance.IsCurrent)
                {
                    var activatedEventArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
                    await thisInstance.RedirectActivationToAsync(activatedEventArgs);
                    Process.GetCurrentProcess().Kill();
                    _mutex.Close();
                }
                else
                {
                    AppsRun();
                    // Subscribed after AppsRun, so m_window already exists when a redirected
                    // activation arrives.
                    thisInstance.Activated += MainInstance_Activated;
                }
            }
        }

        private void MainInstance_Activated(object sender, AppActivationArguments e)
        {
            // The activation may arrive on another thread, so the work is queued to the window's
            // dispatcher; SetForegroundWindow brings the window in front of the launch that
            // redirected.
            m_window?.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
            {
                m_window!.Activate();
                WinUILibrary.Win32API.SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(m_window));
            });
        }

        private void AppsRun()
        {
            // The returned flag becomes StoreApp, and localFolder is passed on to GetFilePath to
            // choose WorkFolder.
            StoreApp = WinUILibrary.Libs.GetStoreLocal(
                            Environment.GetCommandLineArgs()[0], "21568MelvoLia.Filebinder", out string localFolder);
            WorkFolder = WinUILibrary.AssemblyData.GetFilePath( System.Reflection.Assembly.GetExecutingAssembly(), localFolder );

            // This build is unpackaged, so no manifest declares the protocol: it is registered for
            // this executable, per user, on every start.
            var exePath = Environment.ProcessPath!;
            // The ",0" suffix selects the first icon resource in the executable for the protocol
            // entry.
            ActivationRegistrationManager.RegisterForProtocolActivation(ArgsURL.TrimEnd(':'), exePath + ",0", Title, exePath);

            // Created here and emptied in OnWindowClosed.
            var tempFolder = Path.Combine(WorkFolder, "Temp");
            if (!Directory.Exists(tempFolder)) {
                Directory.CreateDirectory(tempFolder);
            }

            // Each check adds one store companion flag; localFolder is passed by ref to each call.
            if (WinUILibrary.Libs.ExistsStoreLocal("21568MelvoLia.2609694593C64", ref localFolder)) {
                appsType |= AppsType.StoreMView_UI3;
            }
            if (WinUILibrary.Libs.ExistsStoreLocal("21568MelvoLia.470308BAC1C5", ref localFolder)) {
                appsType |= AppsType.StoreImageTouch;
            }
            if (WinUILibrary.Libs.ExistsStoreLocal("21568MelvoLia.4318822588F1D", ref localFolder)) {
                appsType |= AppsType.StoreJIGPuzzle;
            }
            if (WinUILibrary.Libs.ExistsStoreLocal("21568MelvoLia.3DPlayer", ref localFolder)) {
                appsType |= AppsType.Store3DPlayer;
            }
            // Settings must be loaded first, because the checks below read the companion
            // executable paths from them.
            Properties.Settings.Default.LoadSetting();

            var appfolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A desktop companion counts only when its folder under local application data exists
            // and its saved path points to an existing file.
            if (Directory.Exists(Path.Combine(appfolder, "MelvoLia\\ImageTouch")) &&
                File.Exists(Properties.Settings.Default.ImageTouch)) {
                appsType |= AppsType.ImageTouch;
            }
            if (Directory.Exists(Path.Combine(appfolder, "MelvoLia\\JIGPuzzle")) &&
                File.Exists(Properties.Settings.Default.JIGPuzzle)) {
                appsType |= AppsType.JIGPuzzle;
            }
            if (Directory.Exists(Path.Combine(appfolder, "MelvoLia\\3DPlayer")) &&
                File.Exists(Properties.Settings.Default._3DPlayer)) {
                appsType |= AppsType._3DPlayer;
            }
            if (Directory.Exists(Path.Combine(appfolder, "MelvoLia\\MView")) &&
                File.Exists(Properties.Settings.Default.MView_WPF)) {
                appsType |= AppsType.MView_WPF;
            }
            if (Directory.Exists(Path.Combine(appfolder, "MelvoLia\\MViewVLC")) &&
                File.Exists(Properties.Settings.Default.MView_VLC)) {
                appsType |= AppsType.MView_VLC;
            }

            NoAlbumImage = new BitmapImage(new Uri("ms-appx:///Resources/music.png"));

            m_window = new MainWindow();
            m_window.Closed += OnWindowClosed;

            // Restores the saved placement; when that returns false, the window is centered at 880
            // by 530.
            if (!SetWindowPosition(Properties.Settings.Default.Window, m_window, true, false))
                CenterScreen(m_window, 880, 530);
            m_window.Activate();
        }

        private void OnWindowClosed(object sender, WindowEventArgs e)
        {
            // Failed deletions are swallowed, so one locked file stops neither the remaining
            // deletions nor the close.
            var files = Directory.GetFiles(Path.Combine(WorkFolder, "Temp"));
            foreach (var file in files) {
                try {
                    File.Delete(file);
                }
                catch { }
            }

            // Closes the mutex handle once the main window is gone.
            _mutex.Close();
        }
    }
}
