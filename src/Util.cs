using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MediaViewer
{
    public static partial class Util
    {
        [LibraryImport("mpr.dll", EntryPoint = "WNetGetConnectionW", StringMarshalling = StringMarshalling.Utf16)]
        private static partial int WNetGetConnection(string localName, [Out] char[] remoteName, ref int length);

        /// <summary>
        /// Bytes in the largest unit that keeps the number at 1 or more, such as "1.50 KB".
        /// </summary>
        public static string ToReadableSize(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
            double size = bytes;
            int unit = 0;
            while (1024 <= size && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return 0 == unit ? $"{bytes} B" : $"{size:F2} {units[unit]}";
        }

        /// <summary>
        /// The network share a drive such as "Z:" is mapped to, or null.
        /// </summary>
        public static string? GetNetworkDriveUNC(string drive)
        {
            var buffer = new char[1024];
            int length = buffer.Length;
            return 0 == WNetGetConnection(drive, buffer, ref length) ? new string(buffer).TrimEnd('\0') : null;
        }

        /// <summary>
        /// Copies the stream into App.WorkFolder\Temp, which App empties on close, and returns that file.
        /// </summary>
        public static async Task<StorageFile> CreateStorageFileFromStreamAsync(Stream stream, string name)
        {
            var path = Path.Combine(App.WorkFolder, "Temp", name);
            using (var output = File.Create(path))
            {
                await stream.CopyToAsync(output);
            }
            return await StorageFile.GetFileFromPathAsync(path);
        }

        /// <summary>
        /// Renders the element as it is shown and puts the picture on the clipboard.
        /// </summary>
        public static async Task<bool> CopyImageControlToClipboardAsync(UIElement element)
        {
            try
            {
                var render = new RenderTargetBitmap();
                await render.RenderAsync(element);
                var pixels = await render.GetPixelsAsync();
                var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)render.PixelWidth, (uint)render.PixelHeight, 96, 96, pixels.ToArray());
                await encoder.FlushAsync();
                var data = new DataPackage();
                data.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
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
