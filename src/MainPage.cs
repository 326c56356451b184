/*
 * Handles the main page's user input and the menus it builds: a navigation list, a draggable and
 * animated side pane, group tabs, file-list selection, keyboard shortcuts and playback controls.
 * Pane width is shared between the toggle animation, the drag handlers and the saved settings, so
 * the width last used is restored when the pane reopens. Group menus come from the saved group
 * list and the open tabs, and choosing one reloads the file list and marks the current group in
 * settings. Key presses go to the media player currently playing, to seek it or to turn its stereo
 * view.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using WinUILibrary;

namespace MediaViewer
{
    public sealed partial class MainPage : Page
    {
        //ペインの表示/非表示をアニメーションで行う
        private async void ToggleTreePane()
        {
            // The flag stops a second toggle while an animation runs, since this async void method
            // would otherwise have two loops writing the column width at once.
            if (_isAnimating) return;
            _isAnimating = true;

            double from = TreeCol.ActualWidth;
            // Only a non-zero width is remembered, so closing and then reopening restores the
            // width the pane had before it closed.
            if (0 < from) _beforeWidth = from;
            // SplitOpen first records whether the pane is open now; the next line uses it to pick
            // the target, and it is flipped once the animation ends. For example, from 240 it is
            // true, the target is 0, and it ends false.
            Properties.Settings.Default.SplitOpen = (0 < from);

            // When opening, the target is the remembered width, or 240 if no width has been
            // remembered yet.
            double to = Properties.Settings.Default.SplitOpen ? 0 : (0 < _beforeWidth) ? _beforeWidth : 240;

            int duration = 250; // ms (長くして非同期に間隔を確保)
            var sw = System.Diagnostics.Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < duration)
            {
                // t runs from 0 to just under 1, so the width moves in a straight line over time.
                // For example, closing from 240, at 125 ms t is 0.5 and the width is 120.
                var t = sw.ElapsedMilliseconds / (double)duration;
                var w = from + (to - from) * t;
                TreeCol.Width = new GridLength(w);
                await System.Threading.Tasks.Task.Yield(); // UIスレッドをOSに返す（非同期で負担分散）
            }
            // The loop exits before t reaches 1, so the exact target is set here.
            TreeCol.Width = new GridLength(to); // 最終値を確定
            // After the flip, SplitOpen tells whether the pane is open once the toggle is done.
            Properties.Settings.Default.SplitOpen = !Properties.Settings.Default.SplitOpen;
            // Stores the last non-zero width, not the new width, so a closed pane still keeps the
            // width to reopen with.
            Properties.Settings.Default.SplitPos = (int)_beforeWidth;
            _isAnimating = false;
        }
        private void DragBar_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            DragBar.Cursor = InputCursor.CreateFromCoreCursor(new CoreCursor(CoreCursorType.SizeWestEast, 0));
        }
        private void DragBar_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            DragBar.Cursor = InputCursor.CreateFromCoreCursor(new CoreCursor(CoreCursorType.Arrow, 0));
        }
        private void DragBar_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Capturing the pointer keeps its events going to the bar while the drag moves off it,
            // until release frees the capture.
            _isDragging = true;
            (sender as UIElement)?.CapturePointer(e.Pointer);
        }
        private void DragBar_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isDragging = false;
            (sender as UIElement)?.ReleasePointerCaptures();
            // The width reached by dragging is saved when the button is released, not on every
            // move.
            Properties.Settings.Default.SplitPos = (int)TreeCol.ActualWidth;
        }
        private void RootGrid_PointerMoved(object sender, PointerRoutedEventArgs obj)
        {
            // Moves only resize the pane between a press and a release on the drag bar.
            if (!_isDragging) return;
            var position = obj.GetCurrentPoint(RootGrid).Position;
            // The pane width is the pointer's X in the root grid less the menu column. For
            // example, X 350 with a 48-wide menu gives 302.
            var newWidth = position.X - MenuCol.ActualWidth;
            
            newWidth = Math.Clamp(newWidth, 0, 600); // 最小幅～最大幅
            TreeCol.Width = new GridLength(newWidth);
        }
        private void NavLinksList_ItemClick(object sender, ItemClickEventArgs e)
        {
            var item = e.ClickedItem as NavLink;
            if (item == null) return;
            // Actions are chosen by the clicked link's position in _navLinks, so reordering that
            // list changes which action each link runs.
            switch (_navLinks.IndexOf(item))
            {
                case 0: ShowContextMenu(); break;
                case 1: ToggleTreePane(); break;
                case 2: NewGroup_Click(sender, null); break;
                case 3: GroupList_Click(sender, e); break;
                case 4: AppsList_Click(sender, e); break;
                case 5: ChangeTheme(-1); break;
                case 6: VersionClick(); break;
            }
        }
        private void ChangeTheme(int t=-1)
        {
            (Libs.MainWindow as MainWindow)?.ChangeTheme(t);
        }
        public void UpdateTip(int t)
        {
            var item = _navLinks.OfType<NavLink>().FirstOrDefault(x => x.Glyph == "\uE793");
            // The link is found by its glyph, so nothing changes if no link has that glyph. Theme
            // 0 gets the light-mode tip, 1 the auto-mode tip, and any other value the dark-mode
            // tip.
            if (item != null) item.Tips = Lang.GetResource(t == 0 ? "M_ToLightMode" : 1 == t ? "M_ToAutoMode" : "M_ToDarkMode");
        }
        private void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var mon = Win32API.GetMonitorInfo(Libs.MainWindow);
            // The zoom slider's top value is the work-area width of the window's monitor, or 1024
            // when monitor info is not available.
            ZoomSlider.Maximum = mon != null ? mon.Value.rcWork.Width : 1024; //最大スライダー設定
        }
        private void ShowContextMenu()
        {
            (Libs.MainWindow as MainWindow)?.ShowContextMenu();
        }
        private void VersionClick()
        {
            (Libs.MainWindow as MainWindow)?.Version_Click(this, null);
        }
        public async void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            await AddGroupTab(TabsView);
        }

        public void GroupList_Click(object sender, ItemClickEventArgs e)
        {
            // With no saved groups there is nothing to list, so no flyout is shown.
            if (Properties.Settings.GRPList.Count == 0) return;
            MenuFlyout flyout = new MenuFlyout();
            GRPMenuUpdate(flyout.Items);
            flyout.ShowAt(sender as UIElement, new Point(50, 120));
        }
        private void AppsList_Click(object sender, ItemClickEventArgs e)
        {
            MenuFlyout flyout = new MenuFlyout();
            OpenMedia(flyout.Items);
            flyout.ShowAt(sender as UIElement, new Point(50, 160));
        }

        private void GRPFile_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuFlyoutItem;
            if (item == null) return;
            string name = item.Text;
            // Tabs are matched by header text against the menu item's text, so with duplicate
            // names the first matching tab wins.
            foreach (TabViewItem tab in TabsView.TabItems)
            {
                if ((string)tab.Header == name)
                {
                    //タグ生データの取得
                    GroupList? data = tab.DataContext as GroupList;
                    if (data == null) return;

                    //リストの再読み込み
                    FileList=data.List(ListMode.Auto);
                    FilesView.ItemsSource = FileList;
                    Properties.Settings.Default.GRPName = data.Name;
                    ViewModel.TitleDisp = data.Title(FileList.Count);
                    TabsView.SelectedItem = tab;
                    return;
                }
            }
            // No open tab has this name, so the group is reopened from the saved list as a new
            // tab.
            Recovery(name);
        }

        private void Recovery(string name)
        {
            // A name with no saved group does nothing.
            GroupList? data = Properties.Settings.GRPList.Find(n => n.Name == name);
            if (data == null) return;

            var newTab = CreateTabData(data);
            TabsView.TabItems.Add(newTab);
            TabsView.SelectedItem = newTab;

            //リストの再読み込み
            FileList = data.List(ListMode.Auto);
            FilesView.ItemsSource = FileList;
            Properties.Settings.Default.GRPName = name;
            ViewModel.TitleDisp = data.Title(FileList.Count);
        }
        /// <summary>
        /// user chooses the icon, the close button, double-tap handling, and a Tag flag that the
        /// Home key reads to find the tab that is not a user tab.
        /// </summary>
        private TabViewItem CreateTabData(GroupList data, bool user = true)
        {
            var item = new TabViewItem
            {
                IconSource = new SymbolIconSource { Symbol = user ? Symbol.Folder : Symbol.SyncFolder },
                Header = data.Name,
                Tag = user,
                DataContext = data
            };
            // The default context flyout is cleared so a right-click shows only popupTab, attached
            // here and opened by the handler below.
            item.ContextFlyout = null;
            FlyoutBase.SetAttachedFlyout(item, popupTab);
            item.PointerPressed += (s, e) =>
            {
                if (!e.GetCurrentPoint(null).Properties.IsRightButtonPressed) return;
                if (!(s is TabViewItem sender)) return;
                // A right-click on a tab that is not selected is swallowed with no menu, so the
                // tab menu only acts on the selected tab.
                if (TabsView.SelectedItem != sender)
                {
                    e.Handled = true;
                    return;
                }
                FlyoutBase flyout = FlyoutBase.GetAttachedFlyout(sender);
                FlyoutShowOptions options = new FlyoutShowOptions
                {
                    Position = e.GetCurrentPoint(sender).Position,
                    ShowMode = FlyoutShowMode.Standard
                };
                flyout.ShowAt(sender, options);
                e.Handled = true;
            };
            if (user) item.DoubleTapped += TabViewItem_DoubleTapped;
            // The close button is a template part, so it is looked up only after the tab has
            // loaded, then hidden for non-user tabs.
            item.Loaded += (s, a) =>
            {
                //タブのクローズボタンを設定
                var closeButton = item.FindControl<Button>("CloseButton");
                if (closeButton != null)
                {
                    if (user) ToolTipService.SetToolTip(closeButton, Lang.GetResource("T_TabClose"));
                    closeButton.Visibility = user ? Visibility.Visible : Visibility.Collapsed;
                }
            };
            return item;
        }

        private void Image_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            ShowContextMenu();
        }

        private MenuFlyoutItem GroupMenu(string group)
        {
            // A null name gives an item with empty text.
            return new MenuFlyoutItem { Text = group ?? "" };
        }
        public void GRPMenuUpdate(System.Collections.Generic.IList<MenuFlyoutItemBase> items)
        {
            if (items == null) return;
            items.Clear();
            int n = 0;

            //タブに登録ある項目を追加
            List<string> tabNames = new List<string>();
            foreach (TabViewItem itm in TabsView.TabItems)
            {
                GroupList? data = itm.DataContext as GroupList;
                // Tabs whose group is not in the saved list are skipped; membership is checked by
                // the list's IndexOf on the object itself, not by name.
                if (data == null || (Properties.Settings.GRPList.IndexOf(data) < 0)) continue;
                MenuFlyoutItem flyoutItem = GroupMenu(data.Name);
                flyoutItem.Icon = new SymbolIcon(Symbol.Folder);
                flyoutItem.Click += GRPFile_Click;
                items.Add(flyoutItem);
                tabNames.Add(data.Name);
                n++;
            }
            // When every saved group already has an open tab the menu is complete. For example,
            // with groups A, B and C and tabs for A and C, the menu lists A and C, then B in gray.
            if (n == Properties.Settings.GRPList.Count) return;

            //タブに登録されていない項目はグレー表示で追加
            foreach (GroupList data in Properties.Settings.GRPList)
            {
                // Groups are compared by name here, unlike the first loop.
                if (tabNames.IndexOf(data.Name) < 0)
                {
                    MenuFlyoutItem flyoutItem = GroupMenu(data.Name);
                    flyoutItem.Icon = new SymbolIcon(Symbol.Folder);
                    flyoutItem.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DarkGray);
                    flyoutItem.Click += GRPFile_Click;
                    items.Add(flyoutItem);
                }
            }
        }

        //メディアビューワーのメニューを登録
        private void OpenMedia(System.Collections.Generic.IList<MenuFlyoutItemBase> items)
        {
            // Items are cleared first, so the menu holds only supported apps each time it is
            // built.
            if (items == null) return;
            items.Clear();
            foreach (var member in _appsData)
            {
                if (!member.Support) continue;
                MenuFlyoutItem itm = GroupMenu(member.Name);
                var img = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(member.icon));
                itm.Icon = new ImageIcon { Source = img };
                // Each item opens the selection with the app type captured from its own loop
                // entry.
                itm.Click += async (s, e) => { await SelectOpen(member.Type); };
                items.Add(itm);
            }
        }

        private void GRPMenuList(MenuFlyoutSubItem? subs, bool copy)
        {
            if (subs == null) return;
            GroupList? gdata = getGroupList();
            // Without a current group the submenu is left as it was.
            if (gdata == null) return;

            subs.Items.Clear();
            foreach (var grp in Properties.Settings.GRPList)
            {
                // The current group is left out, since files cannot be moved or copied into the
                // group they are already in.
                if (grp.Name == gdata.Name) continue;
                MenuFlyoutItem flyoutItem = GroupMenu(grp.Name);
                flyoutItem.Icon = new SymbolIcon(Symbol.Folder);
                // One builder serves both submenus; copy chooses which handler the items get.
                flyoutItem.Click += copy ? MemberCopy_Click : MemberMove_Click;
                subs.Items.Add(flyoutItem);
            }
        }

        private async void RootGrid_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Alt is read from the Menu key state at the time of the press, not from the event.
            bool alt = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            switch (e.Key)
            {
                case Windows.System.VirtualKey.Space:
                    if (alt)
                    {
                        ShowContextMenu();
                        e.Handled = true;
                    }
                    break;
                case Windows.System.VirtualKey.Home:
                    // Selects the first tab whose Tag is false, which CreateTabData gives to tabs
                    // made with user set to false; if there is none, no tab is selected.
                    TabsView.SelectedItem = TabsView.TabItems.OfType<TabViewItem>().FirstOrDefault(x => { return x.Tag is bool b && !b; });
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.Delete:
                    await MemberDelete(true, "M_DelFile", Symbol.Delete);
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.Enter:
                    await SelectOpen(AppsType.Unknown);
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.C:
                    await CopySelectionToClipboard();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.O:
                    ToggleTreePane();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.H:
                    await ChangeFolder(ViewModel.CurrentPath, true);
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.T:
                    ChangeTheme();
                    e.Handled = true;
                    break;
                case Windows.System.VirtualKey.Number1:
                case Windows.System.VirtualKey.Number2:
                case Windows.System.VirtualKey.Number3:
                case Windows.System.VirtualKey.Number4:
                case Windows.System.VirtualKey.Number5:
                    // Number1 to Number5 less Number0 give 1 to 5 minutes. For example, Number3
                    // skips 180 seconds forward, or back with Alt.
                    int minutes = e.Key - Windows.System.VirtualKey.Number0;
                    // The digit handlers do not set Handled, so these keys still pass on to other
                    // handlers.
                    await SkipTimeLine(60 * (alt ? -minutes : minutes));
                    break;
                case Windows.System.VirtualKey.NumberPad1:
                case Windows.System.VirtualKey.NumberPad2:
                case Windows.System.VirtualKey.NumberPad3:
                case Windows.System.VirtualKey.NumberPad4:
                case Windows.System.VirtualKey.NumberPad5:
                    // NumberPad1 to 5 less NumberPad0 give 1 to 5 steps of ten minutes. For
                    // example, NumberPad3 skips 1800 seconds.
                    int tenMinutes = e.Key - Windows.System.VirtualKey.NumberPad0;
                    await SkipTimeLine(600 * (alt ? -tenMinutes : tenMinutes));
                    break;
                case Windows.System.VirtualKey.Number0:
                case Windows.System.VirtualKey.NumberPad0:
                    // Zero jumps to the start of the media rather than skipping.
                    await SkipTimeLine(0);
                    break;

                case Windows.System.VirtualKey.D:
                case Windows.System.VirtualKey.L:
                case Windows.System.VirtualKey.R:
                case Windows.System.VirtualKey.U:
                    // D, L, R and U act only when the playing media is stereo; VROperation checks
                    // that.
                    VROperation(e.Key);
                    break;

            }
        }
        //メディアビューワーの立体視用コントロール
        private void VROperation(Windows.System.VirtualKey key)
        {
            if ((MediaViewModel.CurrentPlayingView == null) || (MediaViewModel.CurrentPlayingView.MediaPlayer == null)) return;
            var player = MediaViewModel.CurrentPlayingView.MediaPlayer;
            if (!player.StereoType) return;

            bool shiftPressed = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            bool ctrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

            // Shift+L resets the view to its starting angles and field of view before anything
            // else is checked.
            if (shiftPressed && Windows.System.VirtualKey.L == key)
            {
                _pitch = 0;
                _yaw = 0;
                _fov = 1f;
                _roll = 0f;
                player.OperationVR(_pitch, _yaw, _fov, _roll); return;
            }

            float pd = 0f, yd = 0f, fd = 0f, rd = 0f;
            // Without Ctrl, U and D tilt the pitch and L and R turn the yaw by 10 degrees, about
            // 0.1745 radians. With Ctrl, U and D change the field of view by 0.1 and L and R roll
            // the view.
            if (!ctrlPressed)
            {
                if (Windows.System.VirtualKey.U == key) pd = 10 * (float)Math.PI / 180;
                if (Windows.System.VirtualKey.D == key) pd = -10 * (float)Math.PI / 180;
                if (Windows.System.VirtualKey.L == key) yd = 10 * (float)Math.PI / 180;
                if (Windows.System.VirtualKey.R == key) yd = -10 * (float)Math.PI / 180;
            }
            else {
                if (Windows.System.VirtualKey.U == key) fd = -0.1f;
                if (Windows.System.VirtualKey.D == key) fd = 0.1f;
                if (Windows.System.VirtualKey.L == key) rd = 10 * (float)Math.PI / 180;
                if (Windows.System.VirtualKey.R == key) rd = -10 * (float)Math.PI / 180;
            }
            // Each value is clamped after the step, so presses past a limit do nothing. For
            // example, pitch goes from 0 to 90 degrees in nine U presses, and a tenth press
            // changes nothing.
            _pitch = Math.Clamp(_pitch + pd, -(float)(Math.PI / 2), (float)(Math.PI / 2)); //-90°～90°
            _yaw = Math.Clamp(_yaw + yd, -(float)Math.PI, (float)Math.PI); //-180°～180°
            // The field of view starts at 1, so three Ctrl+D presses give 1.3.
            _fov = Math.Clamp(_fov + fd, 0.2f, 2.0f); //0.2～2.0の視界（無限大だと計算が壊れる）
            _roll = Math.Clamp(_roll + rd, -(float)Math.PI, (float)Math.PI); //回転）

            player.OperationVR(_pitch, _yaw, _fov, _roll);
        }

        private async Task SkipTimeLine(int sec)
        {
            if ((MediaViewModel.CurrentPlayingView == null) || (MediaViewModel.CurrentPlayingView.MediaPlayer == null)) return;
            var player = MediaViewModel.CurrentPlayingView.MediaPlayer;

            var length = player.TotalDuration;
            // A non-zero offset is added to the current position. For example, at 2:00 a skip of
            // -180 seconds gives -1:00.
            TimeSpan position = sec == 0 ? TimeSpan.Zero : player.Position + TimeSpan.FromSeconds(sec);
            // Targets before the start or at or past the end are dropped, not clamped, so the
            // example above does not seek at all.
            if ((length <= position) || (position < TimeSpan.Zero)) return;
            player.Position = position;

            // The remaining time is computed from the position read back after a short wait, not
            // from the target that was asked for.
            await Task.Delay(100);
            UpdateTimes((length - player.Position).TotalSeconds);
        }

        public void UpdateTimes(double time = -1)
        {
            // Queued on the page's dispatcher so it can be called from any thread; any negative
            // time clears the text.
            base.DispatcherQueue?.TryEnqueue(() =>
            {
                if (time < 0)
                {
                    Times.Text = string.Empty; //初期化
                }
                else
                {
                    Times.Text = MediaLibrary.Util.TimeConvert(time);
                }
            });
        }

        private void ItemContainer_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(null);
            var item = (sender as Microsoft.UI.Xaml.Controls.Grid).DataContext as FileSystemItem;

            // The item's index in the bound list is the index used for every selection call below.
            int idx = ((System.Collections.IList)FilesView.ItemsSource).IndexOf(item);
            if (point.Properties.IsRightButtonPressed)
            {
                // A right-click on a selected item keeps a multiple selection, so the context menu
                // acts on all of it. Otherwise only that item is selected. The anchor is not
                // moved.
                if (!FilesView.IsSelected(idx))
                {
                    FilesView.DeselectAll();
                    FilesView.Select(idx);
                }
                return;
            }
            bool isCtrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            bool shiftPressed = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

            //シフトキー操作（範囲選択）
            if (shiftPressed && _lastSelectedIndex.HasValue)
            {
                // Shift selects from the anchor to the clicked item in either direction. The
                // anchor stays put, so for example anchor 2 then Shift-click 5 selects 2 to 5, and
                // a Shift-click on 0 after that selects 0 to 2.
                int start = Math.Min(_lastSelectedIndex.Value, idx);
                int end = Math.Max(_lastSelectedIndex.Value, idx);
                FilesView.DeselectAll();
                for (int i = start; i <= end; i++)
                {
                    FilesView.Select(i);
                }
                e.Handled = true;
                return;
            }

            //コントロールキー操作（連続選択）
            if (isCtrlPressed)
            {
                // Ctrl toggles one item and makes it the new anchor for Shift ranges.
                if (FilesView.IsSelected(idx)) FilesView.Deselect(idx); else FilesView.Select(idx);
                _lastSelectedIndex = idx;
                e.Handled = true;
                return;
            }

            // A plain click, or Shift with no anchor yet, selects only the clicked item and sets
            // the anchor.
            FilesView.DeselectAll();
            FilesView.Select(idx);
            _lastSelectedIndex = idx;
        }


        private void ItemContainer_ContextRequested(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs e)
        {
            // With nothing selected the request is marked handled and no menu opens.
            if (FilesView.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var itm = FilesView.SelectedItem as FileSystemItem;
            if (itm == null) return;

            if (!e.TryGetPosition(sender, out Point cPoint)) return;
            // Moving or copying to another group needs a group tab, not a folder tab, and at least
            // one saved group.
            bool isMultiGroup = (!IsFolderTab && (0 < Properties.Settings.GRPList.Count));
            int selItems = FilesView.SelectedItems.Count;
            int? allItems = FileList?.Count;
            // Menu entries are found by their XAML Name, so renaming one leaves it with its
            // previous enabled state.
            foreach (var items in popMenu.Items)
            {
                switch (items.Name)
                {
                    case "allsel":
                        // allItems is null when there is no list, and comparing with null is
                        // false, so select-all is then disabled.
                        items.IsEnabled = (selItems < allItems);
                        break;
                    case "open":
                        // Open is enabled only for exactly one selected video, and only when a
                        // companion app exists.
                        items.IsEnabled = !((1 != selItems) || !itm.IsVideo || (AppsType.Unknown == App.appsType));
                        if (!items.IsEnabled) break;
                        OpenMedia((items as MenuFlyoutSubItem)?.Items);
                        break;
                    case "move":
                        // Move also needs a user tab, while copy does not.
                        items.IsEnabled = (isMultiGroup && IsUserTab);
                        if (!items.IsEnabled) break;
                        GRPMenuList(items as MenuFlyoutSubItem, false);
                        break;
                    case "copy":
                        items.IsEnabled = isMultiGroup;
                        if (!items.IsEnabled) break;
                        GRPMenuList(items as MenuFlyoutSubItem, true);
                        break;
                    case "proper":
                        items.IsEnabled = (1 == selItems);
                        break;
                    case "delete":
                        items.IsEnabled = ((0 < selItems) && IsUserTab); //設定により有効
                        break;
                }
            }
            popMenu.ShowAt(sender, cPoint);
        }

        private void Allselect_Click(object sender, RoutedEventArgs e)
        {
            FilesView.SelectAll();
        }
        private void AllSelectKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            FilesView.SelectAll();
        }
        private void DeselectAllKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Inverts the current selection rather than clearing it.
            FilesView.InvertSelection();
        }
        private async void MemberMove_Click(object sender, RoutedEventArgs e)
        {
            if (IsFolderTab || (FilesView.SelectedItems.Count == 0)) return;
            var item = sender as MenuFlyoutItem;
            if (item == null) return;
            string name = item.Text;
            // The target group is found by the clicked item's text.
            GroupList? data = Properties.Settings.GRPList.Find(n => n.Name == name);
            if (data == null) return;
            int count = 0;
            foreach (FileSystemItem itm in FilesView.SelectedItems)
            {
                if (GroupUpdate(data, itm)) count++;
            }
            // After the selected files are added to the target group, MemberDelete is called with
            // false and the move message key.
            await MemberDelete(false, "M_MoveFile", Symbol.MoveToFolder);
        }
    }
}
