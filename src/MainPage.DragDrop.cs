using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using FileAttributes = System.IO.FileAttributes;


namespace MediaViewer;

public sealed partial class MainPage : Page
{
#if FILE_MANAGER
	/// <summary>
	/// ファイルマネージャの初期化処理
	/// </summary>
	private bool? SetFileManager(ItemsView? ctl, string? path)
	{
		if (ctl is null || ctl.ItemsSource is not ObservableCollection<FileSystemItem> lst) return true;
		if (string.IsNullOrEmpty(path)) path = ViewModel.FileManager.FullPath;
		// Returns false when the path is not newly set and the list already holds items, leaving
		// it unchanged.
		if (!ViewModel.FileManager.FirstSetPath(path) && lst.Count > 0) return false;
		if (FolderPaths.BreadcrumbTopView(FileNav, path) is { } sp) GridLayoutSet(ctl, sp.Callback, sp.IsFoces);
		App.AppFunc.ChgCursor(CUR.BUSY);
		FileList.Clear();
		foreach (var item in ViewModel.FileManager.GetFileInfo())
			FileList.Add(item);
		return true;
	}

	/// <summary>
	/// 拡大・縮小時のページャー表示
	/// </summary>
	private void ZoomPagerVisible()
	{
		ViewModel.Pager.IsPagerVisible = ViewModel.Media.Width + ViewModel.Media.Height > UIViewModel.MIN_SIZE * 2;
		// Hiding the pager also clears its selection to -1.
		if (!ViewModel.Pager.IsPagerVisible && ViewModel.Pager.Current >= 0) ViewModel.Pager.Current = -1;
	}
#endif

	#region "ドラッグ＆ドロップ"
	private void FilesView_Drop(object sender, DragEventArgs e) => BookDraggingAsync(e);

	/// <summary>
	/// ドロップされたファイルをブックマークに登録
	/// </summary>
	async void BookDraggingAsync(DragEventArgs e)
	{
		if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
		if (getGroupList() is not { } grp) return;

		try
		{
			int cnt = 0;
			var items = await e.DataView.GetStorageItemsAsync();
			foreach (var item in items)
			{
				if (item is not StorageFile file) continue;
				// Files from inside the app's work folder are skipped, matched case-insensitively
				// anywhere in the path.
				if (file.Path.IndexOf(App.WorkFolder, StringComparison.OrdinalIgnoreCase) >= 0) continue;
				// The "\\?\" prefix gives FileInfo an extended-length path, so paths longer than
				// MAX_PATH still resolve.
				if (GroupUpdate(grp, new FileSystemItem(new FileInfo("\\\\?\\" + file.Path)))) cnt++;
			}
			if (0 < cnt)
				await GroupSize(grp, false);
		}
		catch (Exception) { }
	}
	#endregion
	#region "非同期処理"
	/// <summary>
	/// フォルダサイズの計測
	/// </summary>
	async Task<long> FolderSizeAsync(string path, bool hidden, CancellationToken? token, IProgress<(long total, int file)> progress)
	{
		return await Task.Run(() =>
		{
			var opt = new EnumerationOptions
			{
				RecurseSubdirectories = true,
				IgnoreInaccessible = true,
				AttributesToSkip = (hidden ? 0 : FileAttributes.Hidden) | FileAttributes.ReparsePoint,
			};
			long total = 0;
			int cnt = 0;
			var progress_time = DateTime.UtcNow;

			foreach (var item in Directory.EnumerateFiles(path, "*", opt))
			{
				// Cancellation throws out of Task.Run, so the awaiting caller receives it and
				// nothing is cached.
				token?.ThrowIfCancellationRequested();

				try
				{
					total += WinUILibrary.Win32API.GetFileSizeFast(item);
					cnt++;

					// Progress is reported at most every 500 ms, and the final total is reported
					// after the loop regardless.
					if (500.0 < (DateTime.UtcNow - progress_time).TotalMilliseconds)
					{
						progress?.Report((total, cnt));
						progress_time = DateTime.UtcNow;
					}
				}
				catch { }
			}

			progress?.Report((total, cnt));
			// Only scans that skip hidden files are cached, so a cached total never includes
			// hidden files.
			if (!hidden) FolderBuff.Add((path, cnt, total));
			return total;
		});
	}
	#endregion
}
