/*
 * Hosts the main page in a WinUI window and connects it to Win32. The native window procedure is
 * subclassed to enforce a DPI-scaled minimum size and to route system-menu messages to a custom
 * flyout instead of the native menu. The constructor applies the stored theme, extends content
 * into the title bar where supported, installs the subclass, and subscribes to system color and
 * session-ending events. Closed removes those two subscriptions, lets the page run its closing
 * work and saves the window position. Theme changes and system color changes both re-color the
 * title bar buttons, backdrop and page messages, and the menu items forward to presenter calls,
 * system commands or page handlers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MediaViewer.Properties;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using WinRT;
using WinRT.Interop;
using WinUILibrary;

namespace MediaViewer
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Minimum tracking size in logical pixels; WindowSubclass multiplies these by the window's
        /// DPI scale before handing them to Windows.
        /// </summary>
        private const int MinWidth = 400, MinHeight = 300;
        public const string ExKey = @"\\?\";

        /// <summary>
        /// Held in a field so the delegate passed to native code stays reachable for the window's
        /// lifetime; if only a local referred to it, the garbage collector could reclaim it while
        /// Windows still calls it.
        /// </summary>
        WinUILibrary.Win32API.SUBCLASSPROC? _subclassProc;
        /// <summary>
        /// Kept so Closed can detach the ColorValuesChanged handler and drop the instance.
        /// </summary>
        private UISettings? _uiSettings;
        public MainPage MainPage => Mainpage;

        //--- 初期処理 ---//

        private IntPtr Handle => WindowNative.GetWindowHandle(this);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Libs.SetWindow(this);
            // Passing the stored, non-negative value means no tip is shown at startup, and the
            // method does nothing unless App.Theme is 2.
            ChangeTheme(Settings.Default.Theme);

            //テーマ変更監視
            _uiSettings = new UISettings();
            _uiSettings.ColorValuesChanged += UiSettings_ColorValuesChanged;

            // Only where customization is supported does content extend into the title bar, with
            // the page's AppTitle element as the drag region.
            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                ExtendsContentIntoTitleBar = true;
                SetTitleBar(Mainpage.AppTitle);
            }

            //ウィンドウのサブクラス化(コンテキストメニューのため)
            _subclassProc = WindowSubclass;
            // From here on, every message to the window passes through WindowSubclass before
            // default handling.
            Win32API.SetWindowSubclass(Handle, _subclassProc, 0);    // サブクラス化

            //セッション監視(終了処理)
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        private void MainWindow_Activated(object sender, WindowActivatedEventArgs e)
        {
        }

        private void MainWindow_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            // Only the new height is passed on to the page.
            Mainpage.SetSizeChange(e.Size.Height);
        }

        private void MainWindow_Closed(object sender, WindowEventArgs e)
        {
            // The position is read before any teardown and written to settings only after the
            // page's Closing has run.
            string position = Win32API.GetWindowPosition(this);

            Microsoft.Win32.SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            if (_uiSettings != null)
            {
                _uiSettings.ColorValuesChanged -= UiSettings_ColorValuesChanged;
                _uiSettings = null;
            }

            Mainpage.Closing();

            //ウィンドウ位置、ズーム状態を記憶
            Settings.Default.Window = position;
            Settings.Default.SaveSetting();
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Only records the position in settings; nothing is saved here.
            Settings.Default.Window = Win32API.GetWindowPosition(this);
        }

        //テーマ切り替え
        public void ChangeTheme(int t = -1)
        {
            // For any other App.Theme value the call does nothing at all, including not storing t.
            if (App.Theme != 2) return;                            // タイトルバーが変更できない

            // A negative argument means a toggle request, and only then is the page's tip updated.
            bool tip = t < 0;

            // Negative or out-of-range values step on from the stored theme. With 1 stored, t
            // becomes 2; with 2 stored, t becomes 0. This cycles Dark (0), Light (1), Default (2).
            if (t < 0 || 2 < t) t = (Settings.Default.Theme + 1) % 3;
            ElementTheme theme = (t == 0) ? ElementTheme.Dark : (1 == t) ? ElementTheme.Light : ElementTheme.Default;
            ((FrameworkElement)Content).RequestedTheme = theme;

            UpdateTitleBarColors();     // タイトルバーの色を更新
            ApplySystemBackdrop();      // システム背景を更新

            // メッセージの色と不透明度を更新
            Mainpage.UpdateMessageColor();

            // Stored only after all visuals are updated, so the next toggle advances from this
            // value.
            Settings.Default.Theme = t;
            if (tip) Mainpage.UpdateTip(t);
        }

        // タイトルバーのボタンの色を現在のテーマに合わせて変更
        public void UpdateTitleBarColors()
        {
            bool isDark = Mainpage.IsDark;
            var titleBar = AppWindow.TitleBar;
            // When the window has no title bar object, no button colors are set.
            if (titleBar is null) return;

            // 前景色
            titleBar.ButtonForegroundColor = isDark ? Colors.White : Colors.Black;

            // 背景色(消す)
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            // Transparent button backgrounds let the backdrop show through behind the caption
            // buttons.
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

            // 非アクティブ時の前景色
            titleBar.ButtonInactiveForegroundColor = isDark ? Colors.Gray : Colors.DarkGray;

            // ホバー時の背景色
            titleBar.ButtonHoverBackgroundColor = isDark
                ? Windows.UI.Color.FromArgb(25, 255, 255, 255)  // ライト白、
                : Windows.UI.Color.FromArgb(30, 0, 0, 0);       // ライト黒

            // ホバー時の前景色
            titleBar.ButtonHoverForegroundColor = isDark ? Colors.White : Colors.Black;

            // 押下時の背景色
            titleBar.ButtonPressedBackgroundColor = isDark
                ? Windows.UI.Color.FromArgb(45, 255, 255, 255) // 例：半透明の白
                : Windows.UI.Color.FromArgb(60, 0, 0, 0);    // 例：半透明の黒
        }

        // システム背景（Mica）の適用
        public void ApplySystemBackdrop()
        {
            // Each call assigns a fresh MicaBackdrop, which re-applies it after a theme change.
            SystemBackdrop = new MicaBackdrop();
        }

        private void UiSettings_ColorValuesChanged(UISettings sender, object e)
        {
            // UISettings can raise ColorValuesChanged off the UI thread, so the work is queued
            // onto the window's dispatcher. If DispatcherQueue is null, nothing runs.
            DispatcherQueue?.TryEnqueue(() =>
            {
                UpdateTitleBarColors();
                ApplySystemBackdrop();

                // メッセージの色と不透明度を再更新
                Mainpage.UpdateMessageColor();
            });
        }        

        // ウィンドウの WndProc をサブクラス化して全漏れをキャッチ
        private IntPtr WindowSubclass(
            IntPtr hWnd,
            uint uMsg,
            IntPtr wParam,
            IntPtr lParam,
            IntPtr uIdSubclass,
            IntPtr dwRefData)
        {
            // コンテキストメニューの呼び出し
            if (Win32API.SystemMenu(ShowContextMenu, uMsg, wParam))
            {
                // Returning without calling DefSubclassProc stops default processing, so the
                // native system menu does not appear alongside the flyout.
                return IntPtr.Zero;     // ここでメッセージを握りつぶす
            }

            // 最小サイズの調整
            if (uMsg == Win32API.WM_GETMINMAXINFO)
            {
                // For example, at 144 DPI the scale is 1.5, giving a minimum track size of 600 x
                // 450 physical pixels.
                float scale = Win32API.GetDpiForWindow(hWnd) / 96f;     // DPIスケールを取得
                var minMaxInfo = Marshal.PtrToStructure<Win32API.MINMAXINFO>(lParam);
                minMaxInfo.ptMinTrackSize.x = (int)(MinWidth * scale);   // 最小サイズ (論理ピクセル)
                minMaxInfo.ptMinTrackSize.y = (int)(MinHeight * scale);   // 最小サイズ (論理ピクセル)
                // Writes the adjusted structure back into the memory Windows supplied; the message
                // still falls through to DefSubclassProc below.
                Marshal.StructureToPtr(minMaxInfo, lParam, true);
            }

            return Win32API.DefSubclassProc(hWnd, uMsg, wParam, lParam);
        }

        //--- Contextメニュー ---//

        // コンテキストメニューを表示
        public void ShowContextMenu()
        {
            // A second request while the flyout is open closes it, so the menu acts as a toggle.
            if (systemMenu.IsOpen)
            {
                systemMenu.Hide();
                return;
            }

            // Item states are recomputed on every opening from the current maximize state and
            // group count.
            bool hasGroups = 0 < Settings.GRPList.Count;
            bool isMaximized = Win32API.IsZoomed(Handle);       // 最大化されていれば true

            foreach (var item in systemMenu.Items)
            {
                switch (item.Name)
                {
                case "restore":
                    item.IsEnabled = isMaximized;
                    break;
                case "wmove":
                case "resize":
                case "maxm":
                    item.IsEnabled = !isMaximized;
                    break;
                case "group":       // グループメニュー
                    item.IsEnabled = hasGroups;
                    if (!item.IsEnabled) break;

                    // The group submenu's items are rebuilt by the page each time; if the item is
                    // not a MenuFlyoutSubItem, null is passed.
                    Mainpage.GRPMenuUpdate((item as MenuFlyoutSubItem)?.Items);
                    break;
                }
            }
            // ポップアップメニューを表示
            systemMenu.ShowAt(Root, new Windows.Foundation.Point(2, 2));
        }

        // 原寸サイズに戻す
        private void Restores_Click(object sender, RoutedEventArgs e)
        {
            // ウィンドウを復元する
            (AppWindow.Presenter as OverlappedPresenter)?.Restore();
        }

        // ウインドウを移動
        private void Move_Click(object sender, RoutedEventArgs e)
        {
            // 移動モードを開始する (SC_MOVE 0xF010)
            Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_MOVE, IntPtr.Zero);
        }
        // ウインドウのサイズ変更
        private void Size_Click(object sender, RoutedEventArgs e)
        {
            // サイズ変更モードを開始する (SC_SIZE 0xF000)
            Win32API.SendMessage(Handle, Win32API.WM_SYSCOMMAND, (IntPtr)Win32API.SC_SIZE, IntPtr.Zero);
        }
        // ウインドウを最小化
        private async void Minimum_Click(object sender, RoutedEventArgs e)
        {
            // The presenter's Minimize runs only after a 100 ms await resumes on the UI context.
            await Task.Delay(100);
            (AppWindow.Presenter as OverlappedPresenter)?.Minimize();
        }
        // ウインドウを最大化
        private void Maximum_Click(object sender, RoutedEventArgs e)
        {
            // 最大化する
            (AppWindow.Presenter as OverlappedPresenter)?.Maximize();
        }

        // グループメニュー
        // 新規グループ追加
        private void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            // Group creation and selection are handled by the page; this window only forwards the
            // event arguments.
            Mainpage.NewGroup_Click(sender, e);
        }

        // グループ名メニュー : グループ名をクリックすると ItemClick イベント
        private void GroupList_Click(object sender, ItemClickEventArgs e)
        {
            Mainpage.GroupList_Click(sender, e);
        }

        // バージョン情報
        public void Version_Click(object sender, RoutedEventArgs e)
        {
            AboutDlg();
        }

        // 閉じる
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //--- ローカライズ ---//

        public string M_ReOrg => Lang.GetResource("M_ReOrg/Text");
        /// <summary>
        /// Each getter looks up its resource key again on every read, so the text reflects the
        /// current language resources.
        /// </summary>
        public string M_Move => Lang.GetResource("M_Move/Text");
        public string M_Resize => Lang.GetResource("M_Resize/Text");
        public string M_Mini => Lang.GetResource("M_Mini/Text");
        public string M_Maxm => Lang.GetResource("M_Maxm/Text");
        public string M_NewGroup => Lang.GetResource("M_NewGroup/Text");
        public string M_GroupList => Lang.GetResource("M_GroupList/Text");
        public string M_Version => Lang.GetResource("M_Version/Text");
        public string M_Close => Lang.GetResource("M_Close/Text");

        //--- バージョン表示 ---//

        public void AboutDlg()
        {
            // The link shown in the dialog depends on App.StoreApp.
            string url = App.StoreApp
                    ? "https://blog.example/article/MediaViewer.html"
                    : "https://download.example/soft/MediaViewer.html";
            // If the assembly version is null, the null-conditional accesses leave the major and
            // minor parts of the title empty.
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            // バージョン情報ボックスを表示
            VersionInfo vi = new()
            {
                Owner = this,
                Title = $"File binder Version {v?.Major}.{v?.Minor}",
                Version = v,
                VectorUrl = url,
                Copyright = "Copyright 2026.",
                IconImage = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Square150x150Logo.png")),
            };
            // VersionBox displays the dialog; its Owner is set to this window.
            VersionBox.Show(vi);
        }
    }
}
