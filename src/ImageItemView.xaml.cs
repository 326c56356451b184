/*
 * Shows one picture file in a grid tile. LoadImageAsync decodes the file and shows it,
 * ResetAndRelease clears it, and ToClipboard copies the file of the FileSystemItem bound as
 * DataContext.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MediaViewer
{
    public sealed partial class ImageItemView : UserControl
    {
        private readonly ItemViewHelper _helper;

        public string ImagePath { get; set; } = string.Empty;

        public ImageItemView()
        {
            InitializeComponent();
            _helper = new ItemViewHelper(this, null!);
        }

        /// <summary>
        /// Decodes the picture at the tile's width and shows it while the tile still holds that file.
        /// </summary>
        public async Task LoadImageAsync(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                // Decoding at the shown width times the display scale keeps memory low. For
                // example, a width of 160 at scale 1.5 decodes 240 pixels wide. Before layout the
                // width is 0, so the full size is decoded.
                if (0 < ActualWidth) bitmap.DecodePixelWidth = (int)(ActualWidth * (XamlRoot?.RasterizationScale ?? 1));
                using (var stream = File.OpenRead(path))
                {
                    await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                }
                // The tile may be given another item during the await, so the bitmap is shown only
                // if the bound item still has this path.
                if (DataContext is FileSystemItem item && item.Path == path) Picture.Source = bitmap;
            }
            catch (Exception) { }
        }

        public void ResetAndRelease()
        {
            Picture.Source = null;
        }

        /// <summary>
        /// Puts the whole picture file on the clipboard.
        /// </summary>
        public async Task<bool> ToClipboard()
        {
            if (DataContext is not FileSystemItem item) return false;
            // Any failure, such as a file that is gone, gives false instead of an exception.
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(item.NormalPath);
                var data = new DataPackage();
                data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
                Clipboard.SetContent(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
