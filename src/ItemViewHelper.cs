/*
 * Keeps an item view's content in step with the FileSystemItem bound to it. On each
 * DataContextChanged, the view's concrete type picks the work: a cached thumbnail from
 * MediaControl for video views, an asynchronous image load for image views, or a kind glyph on the
 * icon for other views.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MediaViewer
{
    public sealed class ItemViewHelper
    {
        private readonly Control _control;
        private readonly FontIcon _icon;

        public ItemViewHelper(Control control, FontIcon icon)
        {
            _control = control;
            _icon = icon;
            _control.DataContextChanged += OnDataContextChanged;
        }

        private async void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs e)
        {
            if (sender is not UserControl uc) return;
            if (e.NewValue is not FileSystemItem item) return;
            var path = item.Path;

            if (uc is VideoItemView viv)
            {
                // The thumbnail is cleared before the media check, so a view reused for a
                // non-media item drops the previous item's thumbnail.
                viv.ResetThumb();
                if (viv.DataContext != item || (!item.IsAudio && !item.IsVideo)) return;
                var thumb = MediaControl.GetThumbnail(path);
                viv.SetThumbnail(thumb, item);
            }
            else if (uc is ImageItemView iiv)
            {
                iiv.ResetAndRelease();
                if (iiv.DataContext != item || item.IsImage is false) return;
                await iiv.LoadImageAsync(path); 
            }
            else if (uc is OtherItemView oiv)
            {
                // Cloud takes precedence over folder, then file.
                item.Kind = item.IsCloud ? ItemKind.Cloud : item.IsFolder ? ItemKind.Folder : ItemKind.File;
                if (oiv.DataContext != item) return;
                _icon?.Glyph = FileSystemItem.IconGlyph(item.Kind);
            }
        }
    }
}
