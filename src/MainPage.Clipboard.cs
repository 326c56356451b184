/*
 * Copies the one selected file to the clipboard and then shows a confirmation popup for two
 * seconds. An image is copied through its view in the list. For video or audio, the media view
 * model copies the frame that is currently playing.
 */
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System;
using System.Collections;
using System.Threading.Tasks;
using Windows.System;
using WinUILibrary;

namespace MediaViewer;

public sealed partial class MainPage : Page
{
	private async Task CopySelectionToClipboard()
	{
		// Nothing happens when the selection is empty, has more than one item, or holds something
		// other than a FileSystemItem.
		if (FilesView.SelectedItems.Count == 1 && FilesView.SelectedItems[0] is FileSystemItem item)
		{
			if (item.IsImage)
			{
				// 圖片：複製圖片本身
				if (FilesView.FindDescendant<ItemsRepeater>() is ItemsRepeater itemsRepeater)
				{
					var selectedItem = FilesView.SelectedItems[0];
					// The item's index in the source finds its element in the repeater. The index
					// is -1 when the source isn't an IList or doesn't contain the item.
					var index = (FilesView.ItemsSource as IList)?.IndexOf(selectedItem) ?? -1;
					// TryGetElement gives nothing for an element that isn't realized, so the copy
					// is skipped in that case.
					if (index >= 0 && itemsRepeater.TryGetElement(index) is ItemContainer container &&
						 container.Child is Grid grid &&
						 grid.Children[0] is ImageItemView imageItemView &&
						 await imageItemView.ToClipboard())
					{
						await PopupMsg(Lang.GetResource("T_ClipData"), Symbol.Camera, 2000);
					}
				}
			}
			else if ((item.IsVideo || item.IsAudio) && MediaViewModel.IsCurrentPath(item.Path))
			{
				// 媒體：複製當前播放幀
				if (await MediaViewModel.ToClipboard())
				{
					// The popup shows only when ToClipboard reports success.
					await PopupMsg(Lang.GetResource("T_ClipData"), Symbol.Camera, 2000);
				}
			}
		}
	}
}
