/*
 * Code-behind for the main page, which browses folders and saved groups and opens the chosen
 * media. The constructor rebuilds the tabs from Settings.TABList and Settings.GRPList, selects the
 * saved group or folder, and builds a folder tree whose drive and folder nodes are filled lazily
 * by FillTreeNode as they expand. Choosing a tree node sets ViewModel.CurrentPath, and
 * LoadDirectoryContents refills the shared FileList with folders first, then files, after
 * ResetView stops any playback. Tabs carry a bool Tag, false for the single folder tab and true
 * for group tabs, and Closing writes that tab order and the current path back to Settings.
 */
using MediaLibrary;
using MediaViewer.Properties;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using WinUILibrary;
using WinUILibrary.MD3;

namespace MediaViewer
{
    public sealed partial class MainPage : Page
    {
        #region フィールド
        /// <summary>
        /// Fixed pixel offsets subtracted from the page height in SetSizeChange to size the tree
        /// and the file list.
        /// </summary>
        private const int TreesHeight = 42;
        private const int ItemsHeight = 118;
        private const int ZoomStep = 10;
        private bool _isDragging;
        /// <summary>
        /// Splitter position read from Settings.Default.SplitPos; it is kept even when the tree
        /// column starts collapsed at width 0.
        /// </summary>
        double _beforeWidth = 0;
        private bool _isAnimating = false;
        float _fov = 1;           // 視野角（ズーム用）
        float _pitch, _yaw, _roll; // 回転角度
        bool _isCountingSize;
        /// <summary>
        /// Cleared to null by ResetView whenever the view is reset.
        /// </summary>
        int? _lastSelectedIndex;
        public ObservableCollection<FileSystemItem> FileList;
        public UIViewModel ViewModel { get; } = new UIViewModel();
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Each entry pairs a display name and icon URI with AppsType flags; the first three also
        /// carry AppsType.Searchable, combined with a bitwise or.
        /// </summary>
        private AppsData[] _appsData = [
            new AppsData{ Name = "ImageTouch", icon = "ms-appx:///Resources/ImageTouch.png", Type=AppsType.ImageTouch_EXE | AppsType.Searchable},
            new AppsData{ Name = "JIGPuzzle",  icon = "ms-appx:///Resources/JIGPuzzle.png", Type=AppsType.Type2D | AppsType.Searchable},
            new AppsData{ Name = "3DPlayer",   icon = "ms-appx:///Resources/3DPlayer.png", Type=AppsType.Type3D | AppsType.Searchable},
            new AppsData{ Name = "MView",      icon = "ms-appx:///Resources/MView.png", Type=AppsType.MView_WPF},
            new AppsData{ Name = "MView VLC",  icon = "ms-appx:///Resources/MViewVLC.png", Type=AppsType.MView_VLC},
            new AppsData{ Name = "MView UI3",  icon = "ms-appx:///Resources/MViewStore.png", Type=AppsType.StoreMView_UI3}
        ];
        private bool _isAddingTab = false;

        #region メニューと点滅ボタン
        private ObservableCollection<NavLink> _navLinks = new()
        {
            new NavLink{ Tips = Lang.GetResource("M_System/Text"), Glyph = "\uE700" },
            new NavLink{ Tips = Lang.GetResource("M_TreeView/Text"), Glyph = "\uEA49" },
            new NavLink{ Tips = Lang.GetResource("M_NewGroup/Text"), Glyph = "\uECCD" },
            new NavLink{ Tips = Lang.GetResource("M_GroupList/Text"), Glyph = "\uE8FD" },
            new NavLink{ Tips = Lang.GetResource("M_OpenMedia/Text"), Glyph = "\uE768" },
            new NavLink{ Tips = Lang.GetResource("M_DrakLight/Text"), Glyph = "\uE793" },
            new NavLink{ Tips = Lang.GetResource("M_Version/Text"), Glyph = "\uE9CE" }
        }; public ObservableCollection<NavLink> NavLinks => _navLinks;
        #endregion メニューと点滅ボタン

        #region ライト・ダーク
        public bool IsDark => ActualTheme == ElementTheme.Dark;
        #endregion ライト・ダーク

        #region タブ関連のフィールド
        /// <summary>
        /// True only when the selected tab is the first tab whose Tag is false; with no selection,
        /// or when the selection is a group tab, it is false.
        /// </summary>
        public bool IsFolderTab =>
            TabsView.TabItems.OfType<TabViewItem>().FirstOrDefault(x => x.Tag is bool folderTab && !folderTab) is TabViewItem tbFolder &&
                        TabsView.SelectedItem is TabViewItem tabItem &&
                        tbFolder == tabItem;

        public bool IsUserTab => !IsFolderTab;
        public Grid AppTitle => AppTitleBar;
        public List<(string Path, int count, long Size)> FolderBuff { get; } = [];

        #endregion タブ関連のフィールド
        #endregion フィールド

        #region コンストラクタ
        /// <summary>
        /// The order matters: tabs are built before the saved index is applied, and the folder tree
        /// must exist before FindNodeByFirst searches its root nodes.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            RootGrid.DataContext = ViewModel;

            // A TABList with no empty entry has no folder tab, so one is appended and the group
            // name is cleared; the folder tab is then selected below.
            int index = Settings.TABList.FindIndex(n => n == string.Empty);
            if (index < 0)
            {
                Settings.Default.GRPName = string.Empty;
                Settings.TABList.Add(string.Empty);
            }
            foreach (var name in Settings.TABList)
            {
                if (string.IsNullOrEmpty(name))
                {
                    // An empty name becomes the folder tab, with Tag false.
                    TabsView.TabItems.Add(CreateTabData(new(), false));
                }
                else
                {
                    // A saved tab name with no matching group is dropped; Settings already keeps
                    // TABList to the groups it loaded.
                    var list = Settings.GRPList.Find(n => n.Name == name);
                    if (list != null)
                    {
                        // A matching group becomes a user tab, with Tag true and the GroupList as
                        // its data.
                        TabsView.TabItems.Add(CreateTabData(list, true));
                    }
                }
            }
            // The index is looked up in TABList but used on TabItems; the two line up because
            // Settings keeps TABList to names that GRPList holds.
            index = Settings.TABList.FindIndex(n => n == Settings.Default.GRPName);
            // A saved group name found in TABList selects that tab and loads its list into
            // FileList; an empty GRPName finds the folder tab instead.
            if (0 <= index)
            {
                if ((TabsView.TabItems[index] as TabViewItem)?.DataContext is GroupList gl)
                {
                    FilesView.ItemsSource = FileList = gl.List(ListMode.Auto);
                }
                TabsView.SelectedIndex = index;
            }

            TabsView.Loaded += async (s, a) =>
            {
                // Tooltips are set on named template parts of the TabView, which can only be found
                // once it has loaded; a part that is not found is skipped.
                if (TabsView.FindControl<Microsoft.UI.Xaml.Controls.Button>("AddButton") is { } addButton)
                {
                    ToolTipService.SetToolTip(addButton, Lang.GetResource("M_NewGroup/Text"));
                }
                if (TabsView.FindControl<Microsoft.UI.Xaml.Controls.Primitives.RepeatButton>("ScrollDecreaseButton") is { } decreaseButton)
                {
                    ToolTipService.SetToolTip(decreaseButton, Lang.GetResource("T_RightScroll"));
                }
                if (TabsView.FindControl<Microsoft.UI.Xaml.Controls.Primitives.RepeatButton>("ScrollIncreaseButton") is { } increaseButton)
                {
                    ToolTipService.SetToolTip(increaseButton, Lang.GetResource("T_LeftScroll"));
                }
            };

            _beforeWidth = Settings.Default.SplitPos;
            // A closed splitter starts the tree column at width 0.
            var treeWidth = Settings.Default.SplitOpen ? _beforeWidth : 0;
            TreeCol.Width = new GridLength(treeWidth);
            RootGrid.PointerMoved += RootGrid_PointerMoved;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            InitializeFolderTree();
            ViewModel.Media.Width = Settings.Default.ZoomSize;

            // With no group selected, the saved folder is restored; if FindNodeByFirst returns
            // null or empty, the Desktop is used with the \\?\ extended-length prefix.
            if (string.IsNullOrEmpty(Settings.Default.GRPName))
            {
                var item = FindNodeByFirst(FolderTreeView.RootNodes, Settings.Default.FolderName);
                if (string.IsNullOrEmpty(item))
                {
                    item = "\\\\?\\" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                ViewModel.CurrentPath = item;
            }

            // The open-media entry is disabled while App.appsType is Unknown, and the theme entry
            // while a switch has fixed App.Theme (2 is none, as in MainWindow.ChangeTheme).
            commandBox.ContainerContentChanging += (s, e) => {
                var link = (e.Item as NavLink)!;
                if ((link.Glyph == "\uE768" && App.appsType == AppsType.Unknown) ||
                    (link.Glyph == "\uE793" && App.Theme != 2))
                {
                    e.ItemContainer.IsEnabled = false;
                }
            };
        }

        public void UpdateMessageColor()
        {
            // Text starting with "Count" is shown in the normal colour, and any other text in the
            // error colour.
            bool err = !MessageArea.Text.StartsWith("Count");
            MessageArea.Foreground = MessageBrush(err);
        }
        #endregion コンストラクタ

        /// <summary>
        /// Example: a height of 600 gives the tree 558 and the file list 482.
        /// </summary>
        public void SetSizeChange(double height)
        {
            FolderTreeView.Height = height - TreesHeight;
            FilesView.Height = height - ItemsHeight;
        }

        /// <summary>
        /// Playback is stopped and players released before settings are written.
        /// </summary>
        public void Closing()
        {
            if (MediaViewModel.CurrentPlayingView != null &&
                MediaViewModel.CurrentPlayingView.MediaPlayer != null)
            {
                MediaViewModel.CurrentPlayingView.MediaPlayer.Stop();
            }
            MediaControl.ResetView();
            VideoItemView.FreeControl();
            Media.QuitPlayer();
            Settings.Default.ZoomSize = (int)ZoomSlider.Value;
            Settings.TABList.Clear();
            // TABList is rebuilt in the current tab order: a user tab saves its group name, the
            // folder tab saves an empty string, and a tab whose DataContext is not a GroupList is
            // skipped.
            foreach (TabViewItem obj in TabsView.TabItems)
            {
                bool userTab = obj.Tag is bool bl && bl;
                var list = obj.DataContext as GroupList;
                if (list != null)
                {
                    Settings.TABList.Add(userTab ? list.Name : string.Empty);
                }
            }
            // Clearing GRPName makes the next start select the folder tab again.
            if (IsFolderTab)
            {
                Settings.Default.GRPName = string.Empty;
            }
            Settings.Default.FolderName = ViewModel.CurrentPath == null ? string.Empty : ViewModel.CurrentPath;
        }

        #region フォルダツリー関連のメソッド

        private void InitializeFolderTree()
        {
            var qa = Lang.GetResource("T_Quick");
            var pc = Lang.GetResource("T_ThisPC");
            var dt = Lang.GetResource("T_DeskTop");
            var dl = Lang.GetResource("T_Download");
            var dc = Lang.GetResource("T_Document");
            var pt = Lang.GetResource("T_Picture");
            var vd = Lang.GetResource("T_Video");
            var mc = Lang.GetResource("T_Music");
            // Both headers are added to the tree only after every child is built, so an exception
            // leaves the tree without roots and shows an error message.
            try
            {
                // ⭐ クイックアクセス見出し
                var quickRoot = new TreeViewNode
                {
                    Content = new ExplorerItem
                    {
                        Name = qa,
                        Path = "",
                        Icon = "\uE728",
                    },
                    IsExpanded = true
                };

                // ⭐ このPC見出し
                var pcRoot = new TreeViewNode
                {
                    Content = new ExplorerItem
                    {
                        Name = pc,
                        Path = "",
                        Icon = "\uE7F4",
                    },
                    IsExpanded = true
                };

                // クイックアクセスの子
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Only folders that exist are added; Downloads is built from the user profile
                // path, the others come from special folder lookups.
                AddSpecialFolder(quickRoot, dt, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "\uE8B7");
                AddSpecialFolder(quickRoot, dl, Path.Combine(userProfile, "Downloads"), "\uE896");
                AddSpecialFolder(quickRoot, dc, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "\uE8A5");
                AddSpecialFolder(quickRoot, pt, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "\uE8B9");
                AddSpecialFolder(quickRoot, vd, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "\uE714");
                AddSpecialFolder(quickRoot, mc, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "\uE8D6");

                // PCのドライブ
                var drives = DriveInfo.GetDrives();
                // Drives that are not ready are left out, and each ready drive gets a
                // \\?\-prefixed root path and a lazy-fill flag so that expanding it calls
                // FillTreeNode.
                foreach (var drive in drives)
                {
                    if (!drive.IsReady)
                    {
                        continue; // 未接続ドライブはスキップ
                    }

                    var volName = GetVolumeLabel(drive);

                    var driveNode = new TreeViewNode
                    {
                        Content = new ExplorerItem
                        {
                            Name = volName.str,
                            Path = "\\\\?\\" + drive.RootDirectory.FullName,
                            Icon = volName.ico,
                        },
                        HasUnrealizedChildren = true
                    };
                    pcRoot.Children.Add(driveNode);
                }

                FolderTreeView.RootNodes.Add(quickRoot);
                FolderTreeView.RootNodes.Add(pcRoot);
            }
            catch (Exception ex)
            {
                var err = Lang.GetResource("E_Directory");
                Message($"{err}: {ex.Message}", true);
            }
        }

        /// <summary>
        /// The \\?\ prefix added here is carried into every child path, since child nodes take
        /// DirectoryInfo.FullName of this path.
        /// </summary>
        private void AddSpecialFolder(TreeViewNode parentNode, string name, string path, string icon)
        {
            if (Directory.Exists(path))
            {
                var node = new TreeViewNode
                {
                    Content = new ExplorerItem
                    {
                        Name = name,
                        Path = "\\\\?\\" + path,
                        Icon = icon
                    },
                    HasUnrealizedChildren = true
                };
                parentNode.Children.Add(node);
            }
        }

        /// <summary>
        /// Only nodes not yet filled are read, so a node is listed once; collapsing and expanding
        /// again keeps its children.
        /// </summary>
        private void FolderTreeView_Expanding(TreeView sender, TreeViewExpandingEventArgs e)
        {
            if (e.Node.HasUnrealizedChildren)
            {
                FillTreeNode(e.Node);
            }
        }

        /// <summary>
        /// Lists the direct subfolders of a node, skipping hidden and system folders, sorted with
        /// ExplorerStringComparer. On any exception, the finally block still marks the node as
        /// filled, so a failed folder is not read again.
        /// </summary>
        private void FillTreeNode(TreeViewNode node)
        {
            if (node.Content is not ExplorerItem item) return;

            // Children are cleared before listing, so a failure part way through keeps only the
            // folders added before it.
            node.Children.Clear();

            try
            {
                var dirInfo = new DirectoryInfo(item.Path);
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System | FileAttributes.Hidden
                };

                var dirs = dirInfo.EnumerateDirectories("*", options).OrderBy(dir => dir.Name, new ExplorerStringComparer());
                foreach (var subDir in dirs)
                {
                    var childNode = new TreeViewNode
                    {
                        Content = new ExplorerItem
                        {
                            Name = subDir.Name,
                            Path = subDir.FullName
                        },
                        HasUnrealizedChildren = true
                    };

                    node.Children.Add(childNode);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // アクセス拒否フォルダもそのまま残す（展開はされない）
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The finally block runs after the returns in the catch blocks, so every path
                // reaches this point.
                node.HasUnrealizedChildren = false;

                // 子に再帰しないか判定して、展開マークを無効化
                FolderTreeView.Expanding -= FolderTreeView_Expanding;
                try
                {
                    // Each child is probed for one subfolder; a child with none loses its expand
                    // mark. One exception ends the probe for the remaining children, which keep
                    // their mark.
                    foreach (var child in node.Children)
                    {
                        if (child.Content is ExplorerItem childItem)
                        {
                            using var enumerator = Directory.EnumerateDirectories(childItem.Path).GetEnumerator();
                            if (!enumerator.MoveNext())
                            {
                                child.HasUnrealizedChildren = false; // ← ![No Content]
                            }
                        }
                    }
                }
                catch
                {
                    // フォルダにアクセスできない場合無視
                }
                FolderTreeView.Expand(node);
                FolderTreeView.Expanding += FolderTreeView_Expanding;
            }
        }

        private void FolderTreeView_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs e)
        {
            // The header nodes have an empty Path, so invoking one sets CurrentPath to an empty
            // string.
            if (e.InvokedItem is TreeViewNode node && node.Content is ExplorerItem item)
            {
                var backPath = ViewModel.CurrentPath;
                ViewModel.CurrentPath = item.Path;      //設定でリストされるのでリストをしている
                // Invoking the path already shown while a group tab is selected switches to the
                // folder tab instead.
                if (backPath == item.Path && IsUserTab)
                {
                    TabsView.SelectedItem = TabsView.TabItems.OfType<TabViewItem>().
                        FirstOrDefault(x => x.Tag is bool bl && !bl);
                }
            }
        }
        #endregion クイックアクセス関連のメソッド

        #region ファイル操作関連のメソッド

        /// <summary>
        /// Clears the selection, pauses the current playing view, resets the media controls and
        /// playback state, forgets the last selected index and clears the time text. It then forces
        /// a garbage collection and waits for finalizers.
        /// </summary>
        private async Task ResetView()
        {
            FilesView.DeselectAll();
            // ビューの中止
            await VideoItemView.PausePlayTime(MediaViewModel.CurrentPlayingView);
            MediaControl.ResetView();
            VideoItemView.Pause2Play(true);
            MediaViewModel.DeactivatePlayback();
            _lastSelectedIndex = null;
            Times.Text = string.Empty;

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Reports 0 before the null check, so a caller sees progress even when FileList is null
        /// and nothing is loaded.
        /// </summary>
        private async Task LoadDirectoryContents(string path, IProgress<int> prog, bool hidden)
        {
            prog.Report(0);
            if (FileList == null) return;
            FileList.Clear();
            await ResetView();
            // The handler is detached so that selecting the folder tab here does not run
            // TabsView_SelectionChanged.
            TabsView.SelectionChanged -= TabsView_SelectionChanged;
            TabsView.SelectedItem = TabsView.TabItems.OfType<TabViewItem>().
                FirstOrDefault(x => x.Tag is bool bl && !bl);
            TabsView.SelectionChanged += TabsView_SelectionChanged;
            try
            {
                int count = 0;
                var dirInfo = new DirectoryInfo(path);

                // Hidden entries are listed only when hidden is true; system entries are always
                // skipped.
                EnumerationOptions option = new()
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    AttributesToSkip = (hidden ? 0 : FileAttributes.Hidden) | FileAttributes.System
                };
                IEnumerable<DirectoryInfo> dirs = dirInfo.EnumerateDirectories("*", option);
                IEnumerable<FileInfo> files = dirInfo.EnumerateFiles("*", option);

                // Sorting on item is FileInfo puts false first, so folders come before files, each
                // group in explorer name order.
                var sortList = dirs.Cast<FileSystemInfo>().Concat(files).
                    OrderBy(item => item is FileInfo).
                    ThenBy(item => item.Name, new ExplorerStringComparer());
                foreach (var item in sortList)
                {
                    if (item is DirectoryInfo dir)
                    {
                        FileList.Add(new FileSystemItem(dir));
                    }
                    else if (item is FileInfo fil)
                    {
                        FileList.Add(new FileSystemItem(fil));
                    }
                    // Progress counts listed entries: 2 folders and 3 files report 0, then 1
                    // through 5.
                    prog.Report(++count);
                }
            }
            catch (Exception ex)
            {
                var err = Lang.GetResource("E_Error");
                Message($"{err}: {ex.Message}", true);
            }
        }

        #endregion ファイル操作関連のメソッド

        #region ファイル一覧表示関連のメソッド
        /// <summary>
        /// Folders show a fixed double-click hint, and files show text from GetTipInfo, filled when
        /// the tooltip opens; a Tag that is not a FileSystemItem leaves the tooltip unchanged.
        /// </summary>
        private async void ToolTip_Opened(object sender, RoutedEventArgs e)
        {
            var t = (ToolTip)sender;
            if (t.Tag is not FileSystemItem f)
            {
                return;
            }
            if (f.IsFolder)
            {
                t.Content = Lang.GetResource("M_DblClick");
            }
            else
            {
                t.Content = await f.GetTipInfo();
            }
        }

        /// <summary>
        /// The event args are nullable, so the handler can also be called directly with null.
        /// </summary>
        private async void FilesView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs? e)
        {
            await SelectOpen();
        }

        /// <summary>
        /// The selection is copied before ResetFlag is awaited. Only exactly one selected item goes
        /// on to DoApplicationExecute; with none or several, only ResetFlag runs.
        /// </summary>
        private async Task SelectOpen(AppsType type = AppsType.Unknown)
        {
            var selectedItems = FilesView.SelectedItems.OfType<FileSystemItem>().ToArray();
            await ResetFlag(true);
            if (selectedItems.Length == 1)
            {
                //ダブルクリックで再生始める
                _isAnimating = false;
                // An Unknown type, as sent by double-click, is passed on to DoApplicationExecute
                // unchanged.
                await DoApplicationExecute(type);
            }
        }

        #endregion ファイル一覧表示関連のメソッド
    }
}
