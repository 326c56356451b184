/*
 * Gathers several MainPage commands: measuring a folder's total file size, packaging the selected
 * files for drag-out, opening the selected item in an external app, and adding or renaming group
 * tabs. Folder sizes are cached in FolderBuff as (path, count, size) tuples, but only for scans
 * that skip hidden files. Launching reads the playing media's position so the target app can start
 * at the same time. Group tabs come from the settings group list, and the _isAddingTab flag stops
 * a second add dialog from opening while one is still shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinUILibrary;

namespace MediaViewer
{
    public sealed partial class MainPage : Page
    {

        /// <summary>
        /// Returns the total byte size of every file under path, recursing into subfolders, and
        /// reports (size, fileCount) through progress while it scans.
        /// </summary>
        async Task<long> GetDirectorySizeFromPath(string path, bool hidden = false, CancellationToken? token = null, IProgress<(long, int)> progress = null)
        {
            // バッファチェック
            if (string.IsNullOrEmpty(path))
            {
                return 0; 
            }
            // The cache is only read when hidden files are skipped, because cached totals were
            // measured without them.
            if (!hidden)
            {
                var cached = FolderBuff.Find((n) => n.Path == path);
                // Find returns a default tuple when nothing matches, so any non-default field
                // means a cached entry was found.
                if (cached.Path != default || cached.count != default || cached.Size != default)
                {
                    progress?.Report((cached.Size, cached.count));
                    return cached.Size;
                }
            }
            // The token is also given to Task.Run, so a token that is already cancelled stops the
            // scan before it starts.
            return await Task.Run(() => {
                // AttributesToSkip の設定
                // デフォルト（未設定 or false）:
                //    隠し(2) と 再解析ポイント(1024) を除外する
                // hidden が true の場合:
                //    隠し属性を除外しない（再解析ポイントのみ除外）
                System.IO.FileAttributes attributesToSkip = System.IO.FileAttributes.ReparsePoint;

                // With hidden false, both Hidden and ReparsePoint entries are skipped; with hidden
                // true, only reparse points are skipped.
                if (!hidden)
                {
                    attributesToSkip |= System.IO.FileAttributes.Hidden;
                }

                // 列挙オプションの設定
                var enumOptions = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = attributesToSkip
                };

                long size = 0;
                int count = 0;
                // Holds the time of the last report, so the first progress report comes about 500
                // ms into the scan.
                DateTime nextReport = DateTime.UtcNow;

                // ループ処理
                foreach (var file in Directory.EnumerateFiles(path, "*", enumOptions))
                {
                    // Cancellation is checked once per file and throws out of the task, so an
                    // interrupted scan is never cached.
                    token?.ThrowIfCancellationRequested();

                    try
                    {
                        // If reading one file's size throws, that file is counted in neither size
                        // nor count.
                        size += Win32API.GetFileSizeFast(file);
                        count++;
                        if ((DateTime.UtcNow - nextReport).TotalMilliseconds > 500)
                        {
                            progress?.Report((size, count));
                            nextReport = DateTime.UtcNow;
                        }
                    }
                    catch { /* 取得失敗はスキップ */ }
                }
                // A final report always sends the complete totals, even for scans too short to hit
                // the 500 ms interval.
                progress?.Report((size, count));

                if (!hidden)
                {
                    // Each finished non-hidden scan appends an entry; the Find above uses the
                    // first entry that matches the path.
                    FolderBuff.Add((path, count, size));
                }
                return size;
            }, token ?? CancellationToken.None);
        }

        /// <summary>
        /// Fills the drag data with the selected files, or cancels the drag when none can be
        /// supplied.
        /// </summary>
        async void FilesView_DragStarting(UIElement sender, DragStartingEventArgs e)
        {
            if (FilesView.SelectedItems.Count == 0)
            {
                e.Cancel = true;
                return;
            }
            e.AllowedOperations = DataPackageOperation.Copy;
            e.Data.Properties.Title = "File binder";
            e.Data.Properties.Description = "Drop selected files.";
            // The deferral keeps the drag waiting until the files below are in its data.
            var deferral = e.GetDeferral();
            try
            {
                List<StorageFile> files = [];
                foreach (FileSystemItem item in FilesView.SelectedItems)
                {
                    // Cloud items and paths that no longer exist on disk are left out of the drag.
                    if (item.IsCloud || !System.IO.File.Exists(item.Path))
                        continue;
                    // Paths shorter than 260 characters are resolved directly; longer ones are
                    // opened as a read-only stream from item.Path and wrapped into a StorageFile
                    // by the Util helper.
                    if (item.NormalPath.Length < 260)
                    {
                        files.Add(await StorageFile.GetFileFromPathAsync(item.NormalPath));
                    }
                    else
                    {
                        // The stream is disposed when this else block ends, after the StorageFile
                        // has been created.
                        using var stream = new System.IO.FileStream(item.Path, FileMode.Open, FileAccess.Read);
                        files.Add(await Util.CreateStorageFileFromStreamAsync(stream, item.Name));
                    }
                }
                if (files.Count == 0)
                {
                    e.Cancel = true;
                    return;
                }
                // Keeps the first file for each case-insensitive hash of its path, so the same
                // file selected twice is dropped only once.
                var unique = files.GroupBy(p => p.Path.GetHashCode(StringComparison.OrdinalIgnoreCase)).Select(group => group.First());
                e.Data.SetStorageItems(unique, true);
                e.Data.RequestedOperation = DataPackageOperation.Copy;
            }
            finally
            {
                // Runs on every exit, including the early cancel and exceptions, so the drag is
                // never left waiting.
                deferral.Complete();
            }
        }

        /// <summary>
        /// Acts only when exactly one FileSystemItem is selected: folders are navigated into, and
        /// files are opened in the app chosen by type.
        /// </summary>
        async Task DoApplicationExecute(AppsType type)
        {
            if (FilesView.SelectedItems.Count == 1 && FilesView.SelectedItem is FileSystemItem item)
            {
                if (item.IsCloud)
                {
                    await MsgBox.Show(this, string.Format(Lang.GetResource("W_IsCloud"), item.NormalPath), "File binder", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (item.IsFolder)
                {
                    ViewModel.CurrentPath = item.Path;
                }
                else if (!System.IO.File.Exists(item.Path))
                {
                    await MsgBox.Show(this, string.Format(Lang.GetResource("W_NotFound"), item.NormalPath), "File binder", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    var path = item.NormalPath;
                    string argStart = string.Empty;
                    string exe = string.Empty;
                    string args = string.Empty;
                    TimeSpan timeSpan = TimeSpan.Zero;
                    if (null != MediaViewModel.CurrentPlayingView)
                    {
                        // Uses the current player's position when a player exists, otherwise zero;
                        // a position of 1 h 2 min 3 s gives timeText "01:02:03".
                        timeSpan = MediaViewModel.CurrentPlayingView.MediaPlayer == null ? TimeSpan.Zero : MediaViewModel.CurrentPlayingView.MediaPlayer.Position;
                    }
                    string timeText = $"{timeSpan:hh\\:mm\\:ss}";

                    // Masking with App.appsType drops flags for apps that are not enabled; the
                    // else-if chain then picks the first enabled flag in the order written.
                    type &= App.appsType;
                    if ((type & AppsType.StoreImageTouch) != 0)
                    {
                        // Starts a protocol URI through cmd; for C:\a.jpg at 00:01:05 the
                        // arguments are /c start imagetouch-args:"""C:\a.jpg"" /t:00:01:05".
                        argStart = "/c start imagetouch-args:";
                        exe = "cmd.exe";
                        args = string.IsNullOrEmpty(path) ? argStart : $"{argStart}\"\"\"{path}\"\" /t:{timeText}\"";
                    }
                    else if ((type & AppsType.ImageTouchWindow) != 0)
                    {
                        // The window variants run the executable path stored in settings with
                        // arguments such as "C:\a.jpg" /t:00:01:05.
                        exe = Properties.Settings.Default.ImageTouch;
                        args = string.IsNullOrEmpty(path) ? "" : $"\"{path}\" /t:{timeText}";
                    }
                    else if ((type & AppsType.JigsawPuzzle) != 0)
                    {
                        argStart = "/c start jigpuzzle-args:";
                        exe = "cmd.exe";
                        args = string.IsNullOrEmpty(path) ? argStart : $"{argStart}\"\"\"{path}\"\" /t:{timeText}\"";
                    }
                    else if ((type & AppsType.JigsawPuzzleWindow) != 0)
                    {
                        exe = Properties.Settings.Default.JIGPuzzle;
                        args = string.IsNullOrEmpty(path) ? "" : $"\"{path}\" /t:{timeText}";
                    }
                    else if ((type & AppsType._3DViewer) != 0)
                    {
                        argStart = "/c start player3d-args:";
                        exe = "cmd.exe";
                        args = string.IsNullOrEmpty(path) ? argStart : $"{argStart}\"\"\"{path}\"\" /t:{timeText}\"";
                    }
                    else if ((type & AppsType._3DViewerWindow) != 0)
                    {
                        exe = Properties.Settings.Default._3DPlayer;
                        args = string.IsNullOrEmpty(path) ? "" : $"\"{path}\" /t:{timeText}";
                    }
                    else if ((type & AppsType.Video) != 0)
                    {
                        exe = Properties.Settings.Default.MView_WPF;
                        args = string.IsNullOrEmpty(path) ? "" : $"\"{path}\" /t:{timeText}";
                    }
                    else if ((type & AppsType.Music) != 0)
                    {
                        exe = Properties.Settings.Default.MView_VLC;
                        args = string.IsNullOrEmpty(path) ? "" : $"\"{path}\" /t:{timeText}";
                    }
                    else if ((type & AppsType.Viewer2nd) != 0)
                    {
                        argStart = "/c start mviewstore-args:";
                        exe = "cmd.exe";
                        // This form uses the default TimeSpan text, e.g.
                        // file?C:\a.jpg?pos?00:01:05 inside the quotes.
                        args = string.IsNullOrEmpty(path) ? argStart : $"{argStart}\"file?{path}?pos?{timeSpan}\"";
                    }

                    try
                    {
                        // An empty exe means no flag matched, so the file opens with the system's
                        // default handler.
                        if (string.IsNullOrEmpty(exe))
                        {
                            StorageFile storageItem = await StorageFile.GetFileFromPathAsync(path);
                            await Windows.System.Launcher.LaunchFileAsync(storageItem);
                        }
                        else
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = exe,
                                Arguments = args,
                                UseShellExecute = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Launch failures are shown to the user through Message rather than passed
                        // to the caller.
                        var r = Lang.GetResource("E_Error");
                        Message($"{r}: {ex.Message}", true);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a new group name, saves the group to settings and appends a tab for it.
        /// </summary>
        async Task AddGroupTab(TabView tabs)
        {
            if (_isAddingTab)
                return;
            // Set before the dialog opens and cleared in finally, so repeated add requests are
            // ignored until this one is done.
            _isAddingTab = true;
            try
            {
                // Adding is refused once the group list holds 64 entries.
                if (MediaViewer.Properties.Settings.GRPList.Count == 64)
                {
                    await MsgBox.Show(this, Lang.GetResource("W_GRPMax"), "File binder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var pop = new GroupName(this, "");
                // None means the dialog was dismissed without confirming, so nothing is added.
                if (await pop.ShowAsync() == ContentDialogResult.None)
                    return;
                MediaViewer.Properties.Settings.Default.AddNewGRP(pop.Group);
                // The tab is built from the stored group found by name; if no group with that name
                // exists after the add, no tab is created.
                var group = MediaViewer.Properties.Settings.GRPList.Find(n => n.Name == pop.Group);
                if (group == null)
                    return;
                var tab = CreateTabData(group, true);
                tabs.TabItems.Add(tab);
            }
            finally
            {
                _isAddingTab = false;
            }
        }

        /// <summary>
        /// Double-clicking a group tab opens the name dialog to rename it; folder tabs and a null
        /// FileList are ignored.
        /// </summary>
        async void TabViewItem_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is not TabViewItem tab || IsFolderTab)
                return;
            if (tab.DataContext is not GroupList group || FileList == null)
                return;
            var pop = new GroupName(this, group.Name);
            if (await pop.ShowAsync() == ContentDialogResult.None)
                return;
            tab.Header = pop.Group;
            // The chained assignment updates the group object and the GRPName setting to the new
            // name.
            MediaViewer.Properties.Settings.Default.GRPName = group.Name = pop.Group;
            // The title is rebuilt from the renamed group and the current file count.
            ViewModel.TitleDisp = group.Title(FileList.Count);
        }
    }
}
