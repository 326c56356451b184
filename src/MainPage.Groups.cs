/*
 * Manages the group and folder tabs of the main page. Each tab holds a GroupList as its
 * DataContext. Handlers fetch it through getGroupList, rebuild FileList and FilesView.ItemsSource
 * from data.List in a chosen mode, and then call GroupSize to refresh the file count and size. A
 * change to the view model's CurrentPath selects and centres the matching folder-tree node, then
 * loads that folder through ChangeFolder into the first tab whose Tag is false. GroupSize shares
 * _cts and _isCountingSize across calls, so a new size run first cancels the previous one and
 * waits for it to finish.
 */
using MediaViewer.Properties;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI.Text;
using WinUILibrary;
using RadioMenuFlyoutItem = Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem;
using TabItem = Microsoft.UI.Xaml.Controls.TabViewItem;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace MediaViewer
{
  /// <summary>
  /// An empty page that can be used on its own or navigated to within a Frame.
  /// </summary>
  public sealed partial class MainPage : Page
  {
    /// <summary>
    /// Removes the selected items from the current group; folder tabs are left alone. When check is
    /// true the user must confirm first. msg is a resource key that is formatted with the number
    /// removed, and symbol is the icon for the popup.
    /// </summary>
    private async Task MemberDelete(bool check, string msg, Symbol symbol)
    {
      if(IsFolderTab || 0 == FilesView.SelectedItems.Count) {
        return;
      }

      // Takes a snapshot of the selection, because DeselectAll below empties SelectedItems before
      // the loop runs.
      object[] back = FilesView.SelectedItems.ToArray();

      var data = getGroupList();
      if(null == data) {
        return;
      }

      if(check) {
        var result = await MsgBox.Show(this, Lang.GetResource("M_FileRemove"), "File binder", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if(MessageBoxResult.Yes != result) {
          return;
        }
      }

      try {
        FilesView.DeselectAll();

        // The count includes every item handed to Del, so it is the number of selected items, not
        // the number actually found in the group.
        int count = 0;
        foreach(FileSystemItem item in back) {
          data.Del(item);
          count++;
        }

        // Rebuilds the list in the group's current mode so the removed items vanish from the view
        // and from the title count.
        FilesView.ItemsSource = FileList = data.List();
        ViewModel.TitleDisp = data.Title(FileList.Count);

        var disp = string.Format(Lang.GetResource(msg), count);
        // With more than one item, every "item" in the formatted text becomes "items". A failure
        // anywhere in this block is swallowed, so no popup appears.
        await PopupMsg((1 < count) ? disp.Replace("item", "items") : disp, symbol);
      } catch(Exception) { }
    }

    /// <summary>
    /// The clicked menu item's text is the name of the target group, and the first group in GRPList
    /// with that name receives copies of the selected items.
    /// </summary>
    private async void MemberCopy_Click(object sender, RoutedEventArgs e)
    {
      if(sender is not MenuFlyoutItem item) {
        return;
      }

      var name = item.Text;
      var data = Settings.GRPList!.Find(x => x.Name == name);
      if(null == data) {
        return;
      }

      int count = 0;
      foreach(FileSystemItem target in FilesView.SelectedItems) {
        // Only items that GroupUpdate actually added are counted, so a selection made up entirely
        // of folders, cloud items or duplicates reports zero.
        if(GroupUpdate(data, target)) {
          count++;
        }
      }

      if(0 == count) {
        await PopupMsg(Lang.GetResource("W_CopyZero"), Symbol.Cancel);
      } else {
        var message = string.Format(Lang.GetResource("M_CopyFile"), count);
        await PopupMsg(message, Symbol.Copy);
      }
    }

    /// <summary>
    /// Adds a copy of d to data only when it is a local file that Search does not already find
    /// there. It returns true only when something was added.
    /// </summary>
    private bool GroupUpdate(GroupList data, FileSystemItem d)
    {
      if(d.IsFolder || d.IsCloud) {
        return false;
      }

      if(null == data.Search(d)) {
        data.Add(new FileSystemItem(d));
        return true;
      }

      return false;
    }

    /// <summary>
    /// Opens the shell Properties dialog for the single focused selection, using its NormalPath.
    /// </summary>
    private void Properties_Click(object sender, RoutedEventArgs e)
    {
      if(FilesView.SelectedItem is not FileSystemItem item) {
        return;
      }

      Win32API.ShellExecuteEx(item.NormalPath, "properties");
    }

    private async void MemberDelete_Click(object sender, RoutedEventArgs e)
    {
      await MemberDelete(true, "M_DelFile", Symbol.Delete);
    }

    /// <summary>
    /// Only CurrentPath changes are handled. The tree node for the path is found, revealed and
    /// centred, and then the folder contents are loaded.
    /// </summary>
    private async void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if("CurrentPath" == e.PropertyName) {
        var path = ViewModel.CurrentPath;
        if(null == path) {
          return;
        }

        // If the node is not in the tree yet, its parent's children may not have been filled, so
        // the parent is looked up and filled.
        var node = FindNodeByPath(FolderTreeView.RootNodes, path);
        if(null == node) {
          var length = path.LastIndexOf('\\');
          if(length < 0) {
            return;
          }

          // The prefix is four characters, so a last backslash at index 6 sits right after the
          // drive letter. For "\\?\C:\Users" the target becomes "\\?\C:\", keeping the root's
          // backslash. For "\\?\C:\Users\Docs" it becomes "\\?\C:\Users".
          var target = path.Substring(0, ("\\\\?\\".Length + 2 == length) ? (length + 1) : length);
          var target_node = FindNodeByPath(FolderTreeView.RootNodes, target);
          if(null == target_node) {
            // Returning here also skips ChangeFolder, so a path whose parent is not in the tree is
            // not loaded at all.
            return;
          }

          // Only the immediate parent is filled, and the lookup is then repeated. If the node is
          // still missing, the folder is loaded anyway without a tree selection.
          FillTreeNode(target_node);
          node = FindNodeByPath(FolderTreeView.RootNodes, path);
        }

        if(node != null) {
          ExpandToRoot(node);
          // Yields once after expanding, so the newly shown items can get containers before
          // ContainerFromNode runs.
          await Task.Delay(10); // when there are many folders, slowdown

          if(FolderTreeView.SelectedNode != node) {
            FolderTreeView.SelectedNode = node;

            // Scroll to the selected item
            if(FolderTreeView.ContainerFromNode(node) is TreeViewItem tvItem) {
              var scrollViewer = FolderTreeView.FindDescendant<ScrollViewer>();

              if(scrollViewer != null) {
                // Calculate the center position
                var transform = tvItem.TransformToVisual(scrollViewer);
                var tvItemPosition = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                // Example: a VerticalOffset of 200, an item at Y 500 in the viewport and a
                // viewport 400 high give 200 + 500 - 200 = 500, which puts the item mid-view.
                var targetOffset = scrollViewer.VerticalOffset + tvItemPosition.Y - (scrollViewer.ViewportHeight / 2);

                // Ensure it doesn't go out of scroll bounds
                targetOffset = Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight);

                scrollViewer.ChangeView(null, targetOffset, null);
              }
            }
          }
        }

        await ChangeFolder(path);
      }
    }

		public void ClearSelection(ItemsView itemsView)
		{
			// Setting None drops the current selection. The mode is then set to Extended on a
			// later dispatcher pass, whatever mode it had before.
			itemsView.SelectionMode = ItemsViewSelectionMode.None;

			// UIの再描画を待ってから元に戻す
			itemsView.DispatcherQueue.TryEnqueue(() =>
			{
				itemsView.SelectionMode = ItemsViewSelectionMode.Extended;
			});
		}

    
    /// <summary>
    /// Loads path into the folder tab, which is the first tab whose Tag is the bool false. Tabs
    /// with any other Tag are skipped, and nothing happens when no such tab exists.
    /// </summary>
    private async Task ChangeFolder(string path, bool hidden = false)
    {
			if(string.IsNullOrEmpty(path)) { return; }
      if(0 == TabsView.TabItems.Count) { return; }

      ClearSelection(FilesView);

      var focus = TabsView.TabItems
         .OfType<TabItem>()
         .FirstOrDefault(x => x.Tag is bool isFixed && !isFixed);

			if(null != focus) {
        // path is expected to start with the four-character "\\?\" prefix, which is removed for
        // the header.
        focus.Header = path.Substring("\\\\?\\".Length);

        if(focus.DataContext is GroupList data) {
          data.Name = path;

          // The Raw list is bound before loading so LoadDirectoryContents can fill it while the
          // message area shows a running count.
          FilesView.ItemsSource = FileList = data.List(ListMode.Raw);
        
          MessageArea.Foreground = new SolidColorBrush(IsDark ? Colors.White : Colors.Black);

          var progress = new Progress<int>(prg => {
            MessageArea.Text = $"Count: {prg:#,0}";
          });

          await LoadDirectoryContents(path, progress, hidden);
          // The title and size are refreshed only after the whole directory has been read.
          ViewModel.TitleDisp = data.Title(FileList.Count);

         	await GroupSize(data, hidden);
        }
      }
    }

    /// <summary>
    /// Refreshes the count, file total and size labels for the current list. For folder tabs it may
    /// measure the whole directory instead of just the listed items.
    /// </summary>
    private async Task GroupSize(GroupList data, bool hidden = false)
    {
      if(FileList != null) {
        Message($"Count: {FileList.Count:#,0}", false);
      }

      Total.Text = "";
      Capac.Text = "";

      // Group tabs use an empty path here, so they never match the drive-root length below and
      // always sum FileList.
      var path = IsFolderTab ? data.Name : "";

      // 4 + 3 equals the length of a drive root such as "\\?\C:\". Roots get no size run, and
      // their labels stay blank.
      var driveLength = "\\\\?\\".Length + 3;
      if(driveLength == path.Length) {
        return;
      }

      // Cancel the previous size run and wait until it clears _isCountingSize before disposing its
      // token source, so the old task never sees a disposed source.
      if(_cts != null) {
        if(_isCountingSize) {
          _cts.Cancel();
        }
        while(_isCountingSize) {
          await Task.Delay(10);
        }
        _cts.Dispose();
      }

      _cts = new CancellationTokenSource();

      int dotCount = 0;
      var dotTimer = new DispatcherTimer();
      dotTimer.Interval = TimeSpan.FromMilliseconds(500);
      dotTimer.Tick += (sender, e) => {
        // Cycles the dots through 1, 2, 3, 1 and so on, one step every 500 ms, while sizing runs.
        dotCount = (dotCount % 3) + 1;
        Times.Text = new string('.', dotCount);
      };

      var progress = new Progress<(long totalSize, int fileCount)>(prg => {
        Total.Text = $"File: {prg.fileCount:#,0}";
        Capac.Text = "Size: " + Util.ToReadableSize(prg.totalSize);
      });

      _isCountingSize = true;
      dotTimer.Start();

	    try {
  	    // A folder below a drive root with data.IsAll set is measured from disk, with the file
  	    // total shown. Otherwise only the listed items are summed and the total label is hidden.
  	    if(driveLength < path.Length && data.IsAll) {
        	Total.Visibility = Visibility.Visible;
	        await GetDirectorySizeFromPath(path, hidden, _cts.Token, progress);
	      } else {
	        Total.Visibility = Visibility.Collapsed;
	        await GetTotalFileSizeAsync(FileList, _cts.Token, progress);
      	}
      } catch {
      	// ignored
      }

      // Reached even when the run is cancelled or throws, because the catch above swallows it. The
      // next call would otherwise wait forever on _isCountingSize.
      _isCountingSize = false;
      dotTimer.Stop();
      Times.Text = "";
    }

    /// <summary>
    /// Expands every ancestor of node, not node itself, so the node becomes visible without opening
    /// its own children.
    /// </summary>
    private void ExpandToRoot(TreeViewNode node)
    {
      var parent = node.Parent;
      while(parent != null) {
        parent.IsExpanded = true;
        parent = parent.Parent;
      }
    }

    /// <summary>
    /// Searches depth-first, in order, for the first node with a non-empty path that path starts
    /// with. Parents come before their children, so a drive node wins over its subfolders.
    /// </summary>
    private string? FindNodeByFirst(IList<TreeViewNode> nodes, string path)
    {
      foreach(var node in nodes) {
        if(node.Content is ExplorerItem itm) {
          if(0 < itm.Path.Length && path.StartsWith(itm.Path)) {
            return itm.Path;
          }
        }

        var result = FindNodeByFirst(node.Children, path);
        if(null != result) {
          return result;
        }
      }

      return null;
    }

    /// <summary>
    /// Searches depth-first for an exact path match, but only among nodes already present in the
    /// tree.
    /// </summary>
    private TreeViewNode? FindNodeByPath(IList<TreeViewNode> nodes, string path)
    {
      foreach(var node in nodes) {
        if(node.Content is ExplorerItem itm && itm.Path == path) {
          return node;
        }

        var result = FindNodeByPath(node.Children, path);
        if(null != result) {
          return result;
        }
      }

      return null;
    }

    private async void FileSort_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

      // Holding Shift at click time sorts in descending order.
      bool descending = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
      FilesView.ItemsSource = FileList = data.List(descending ? ListMode.FileD : ListMode.File);

      await GroupSize(data);
    }

    private async void TimeSort_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

      bool descending = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
      FilesView.ItemsSource = FileList = data.List(descending ? ListMode.TimeD : ListMode.Time);

      await GroupSize(data);
    }

		private async void AudioSel_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

      // Shows the group in Audio mode and recomputes the size for the new list.
      FilesView.ItemsSource = FileList = data.List(ListMode.Audio);

    	await GroupSize(data);
    }

		private async void VideoSel_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

      FilesView.ItemsSource = FileList = data.List(ListMode.Video);

    	await GroupSize(data);
    }

		private async void ImageSel_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

      FilesView.ItemsSource = FileList = data.List(ListMode.Image);

    	await GroupSize(data);
    }

    private async void SortTabKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || data.IsEmpty) {
        return;
      }

			// Descending only when Shift is the sole modifier; Ctrl+Shift counts as ascending.
			bool descending = (sender.Modifiers == Windows.System.VirtualKeyModifiers.Shift);

      // Keys other than F, T, P, V and A leave the list unchanged, but the size is still
      // recomputed.
      switch(sender.Key) {
      case Windows.System.VirtualKey.F:
        FilesView.ItemsSource = FileList = data.List(descending ? ListMode.FileD : ListMode.File);
        break;
      case Windows.System.VirtualKey.T:
        FilesView.ItemsSource = FileList = data.List(descending ? ListMode.TimeD : ListMode.Time);
        break;
      case Windows.System.VirtualKey.P:
        FilesView.ItemsSource = FileList = data.List(ListMode.Image);
        break;
      case Windows.System.VirtualKey.V:
        FilesView.ItemsSource = FileList = data.List(ListMode.Video);
        break;
      case Windows.System.VirtualKey.A:
        FilesView.ItemsSource = FileList = data.List(ListMode.Audio);
        break;
      }

    	await GroupSize(data);
    }

    /// <summary>
    /// Deletes a user group after confirmation: its tab is closed if closable, then the first
    /// GRPList entry with the same name is removed.
    /// </summary>
    private async void GroupDelete_Click(object sender, RoutedEventArgs e)
    {
      var data = getGroupList();
      if(null == data || IsFolderTab) {
        return;
      }
	
      var result = await MsgBox.Show(this, string.Format(Lang.GetResource("M_DeleteGroup"), data.Name), "File binder", MessageBoxButton.YesNo, MessageBoxImage.Question);
      if(MessageBoxResult.Yes != result) {
        return;
      }

      TabsClose(TabsView.SelectedItem as TabItem);

      var index = Settings.GRPList!.FindIndex(n => n.Name == data.Name);
      if(0 <= index) {
        Settings.GRPList.RemoveAt(index);
      }
    }

    /// <summary>
    /// Returns null when no tab is selected or the selected tab carries no GroupList.
    /// </summary>
    private GroupList? getGroupList()
    {
      if(TabsView.SelectedIndex < 0) {
        return null;
      }

      if(TabsView.SelectedItem is not TabItem item) {
        return null;
      }

      return item.DataContext as GroupList;
    }

    private void popupTab_ContextRequested(object? sender, object e)
    {
      var data = getGroupList();
      if(null == data) {
        return;
      }

      // Maps the group's mode to the matching menu item name. Raw maps to no item, so every radio
      // item is cleared.
      var mode = data.Mode switch {
        ListMode.Raw => "", 
        ListMode.File or ListMode.FileD => "nameSort",
        ListMode.Time or ListMode.TimeD => "timeSort",
        ListMode.Audio => "audioSel",
        ListMode.Video => "videoSel",
        ListMode.Image => "imageSel",
        _ => ""
      };

      foreach(var it in popupTab.Items) {
        switch(it.Name) {
        case "nameSort": case "timeSort":
        case "audioSel": case "videoSel": case "imageSel":
          // The sort and filter items are disabled for an empty group.
          it.IsEnabled = !data.IsEmpty;
          if(it is not RadioMenuFlyoutItem itm) {
          	break;
          }
          itm.IsChecked = it.Name == mode;
          break;

        case "delGrp":
        	// Group deletion is offered only on user tabs.
        	it.IsEnabled = IsUserTab;
          break;
        }
      }
    }

    /// <summary>
    /// Awaits ResetView before binding the new tab's list, and stores the tab's name in the
    /// settings.
    /// </summary>
    private async void TabsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var data = getGroupList();
      if(null == data) {
        return;
      }

      await ResetView();

      FilesView.ItemsSource = FileList = data.List();
      Settings.Default.GRPName = data.Name;

      ViewModel.TitleDisp = data.Title(FileList.Count);

      await GroupSize(data);
    }

    /// <summary>
    /// With err left at its default of true, the text is shown in the error colour.
    /// </summary>
    public void Message(string msg, bool err = true)
    {
      MessageArea.Foreground = MessageBrush(err);
      MessageArea.Text = msg;
    }

    public async Task PopupMsg(string msg, Symbol symbol, int delay = 2000)
    {
      await MsgBox.PopupMsg(this, msg, null, symbol, true, delay);
    }

    private Brush? MessageBrush(bool err)
    {
      if(err) {
        // The theme's critical brush is preferred. The fixed fallback colours differ between dark
        // and light themes.
        if(Application.Current.Resources.TryGetValue("SystemFillColorCriticalBrush", out var val)) {
          return val as Brush;
        } else {
//https://learn.microsoft.com/ja-jp/windows/apps/design/style/color#system-color-values
          return new SolidColorBrush(IsDark ? Windows.UI.Color.FromArgb(0xff, 0xff, 0x55, 0x55) : Windows.UI.Color.FromArgb(0xC4, 0xFF, 0x00, 0x00));
        }
      } else {
        return new SolidColorBrush(IsDark ? Colors.White : Colors.Black);
      }
    }

    private async void TabsView_AddTabButtonClick(TabView sender, object e)
    {
      await AddGroupTab(sender);
    }

    private async void NewTabKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
    {
      await AddGroupTab(TabsView);
      e.Handled = true;
    }

    private void TabsView_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs e)
    {
      // A tab whose Tag is false, the folder tab, ignores the close button. Other tabs still go
      // through TabsClose's IsClosable check.
      if(e.Tab.Tag is false) {
        return;
      }
      TabsClose(e.Tab);
    }

    private void CloseSelectedTabKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
    {
      // Ctrl-style close is ignored while the folder tab is selected.
      if(TabsView.SelectedItem is not TabItem curr || IsFolderTab) {
        return;
      }

      TabsClose(curr);
      e.Handled = true;
    }

    private void DeleteTabKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs e)
    {
      // Reuses the delete handler, which reads neither argument, so null is passed.
      GroupDelete_Click(this, null!);
      e.Handled = true;
    }

    private void TabsClose(TabItem? item)
    {
      if((null == item) || !item.IsClosable) {
        return;
      }
      TabsView.TabItems.Remove(item);
    }

    private void FilesView_DragOver(object sender, DragEventArgs e)
    {
      // Dropped files are accepted, as a copy, only on user tabs and only when they carry storage
      // items.
      if(IsUserTab && e.DataView.Contains(StandardDataFormats.StorageItems)) {
        e.AcceptedOperation = DataPackageOperation.Copy;
      } else {
        e.AcceptedOperation = DataPackageOperation.None;
      }
    }

    /// <summary>
    /// Up and down the thumbnail size
    /// </summary>
    private void FilesView_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
      if(InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) {
        var mouseDelta = e.GetCurrentPoint(FilesView).Properties.MouseWheelDelta;
        // Ctrl+wheel: up adds ZoomStep, down subtracts it; the result is clamped to the slider
        // range.
        double zoomValue = ZoomSlider.Value + ((0 < mouseDelta) ? ZoomStep : -ZoomStep);
  
        // Example: a Value of 100, a step of 20 and a Maximum of 110 give 120, which is clamped to
        // 110.
        zoomValue = Math.Clamp(zoomValue, ZoomSlider.Minimum, ZoomSlider.Maximum); 
        ZoomSlider.Value = zoomValue;
        
        e.Handled = true;
      }
    }
  
    /// <summary>
    /// Localized menu labels for binding, each read from the resource key with "/Text" appended.
    /// </summary>
    public string M_AllSelect => Lang.GetResource("M_AllSelect/Text");
    public string M_OpenMedia => Lang.GetResource("M_OpenMedia/Text");
    public string M_MemberMove => Lang.GetResource("M_MemberMove/Text");
    public string M_MemberCopy => Lang.GetResource("M_MemberCopy/Text");
    public string M_DelMember => Lang.GetResource("M_DelMember/Text");
    public string M_DelGroup => Lang.GetResource("M_DelGroup/Text");
    public string M_FileSort => Lang.GetResource("M_FileSort/Text");
    public string M_TimeSort => Lang.GetResource("M_TimeSort/Text");
    public string M_Properties => Lang.GetResource("M_Properties/Text");
    public string M_ImageSel => Lang.GetResource("M_ImageSel/Text");
    public string M_VideoSel => Lang.GetResource("M_VideoSel/Text");
    public string M_AudioSel => Lang.GetResource("M_AudioSel/Text");
    public string M_Zoom => Lang.GetResource("M_Zoom/Text");

    private (string str, string ico) GetVolumeLabel(DriveInfo info)
    {
      // Example: 500 GB total with 125 GB free gives 75, shown as "75.00".
      double used = (double)(info.TotalSize - info.AvailableFreeSpace) / info.TotalSize * 100;

      // Convert back-slash from drive letter
      var drive = info.Name.Substring(0, 2) ?? "";
      var volume = info.VolumeLabel;
      
      // The icon is a glyph string chosen by drive type, and drive types not listed keep this one.
      string icon = "\uEDA2";     // Unknown

      switch(info.DriveType) {
      case DriveType.Network:
        icon = "\uE968";

        // Not use GetVolumeInformation(), because not supported from .NET  
        var uncPath = Util.GetNetworkDriveUNC(drive); 
        if(!String.IsNullOrEmpty(uncPath)) {
          int lastSlash = uncPath.LastIndexOf('\\');

          // For "\\server\share" the last backslash is at index 8, giving "share (\\server)". A
          // path with no backslash after index 2 is shown whole in parentheses.
          if(2 < lastSlash) {
            volume = uncPath.Substring(lastSlash + 1) + " (" + uncPath.Substring(0, lastSlash) + ")";
          } else {
            volume = "(" + uncPath + ")";
          }            
        }
        break;

      case DriveType.Removable:
        icon = "\uECF0";
        break;

      case DriveType.CDRom:
        icon = "\uE958";
        break;
      }

      string str = String.Empty;

      // With no volume label only the drive letter is shown; otherwise the label is followed by
      // the drive in parentheses.
      if(String.IsNullOrEmpty(volume)) {
        str = drive ?? "";
      } else {
        str = volume + " (" + drive + ")";
      }

      str += $" {Lang.GetResource("T_UsedSize")} {used:F2} %";

      return (str: str, ico: icon);
    }

    /// <summary>
    /// Calculates the total file size of a given list.
    /// </summary>
    private async Task<long> GetTotalFileSizeAsync(ObservableCollection<FileSystemItem>? list, CancellationToken? token = null, IProgress<(long totalSize, int fileCount)>? progress = null)
    {
      if(null == list) {
        // A null list returns 0 without any progress report, while an empty list reports (0, 0)
        // once.
        return 0;
      }

      return await Task.Run(() => {
        long total = 0;
        int fileCount = 0;
        var lastReport = DateTime.UtcNow;

        foreach(var file in list) {
          token?.ThrowIfCancellationRequested();

          try {
            total += Win32API.GetFileSizeFast(file.Path);
            fileCount++;

            // Progress is throttled to at most one report per 100 ms, with a final report after
            // the loop so the labels end on the exact totals.
            if(100 < (DateTime.UtcNow - lastReport).TotalMilliseconds) {
              progress?.Report((total, fileCount));
              lastReport = DateTime.UtcNow;
            }
          } catch {
          }
        }

        progress?.Report((total, fileCount));
        return total;
      }, token ?? CancellationToken.None);
    }
  }
}
