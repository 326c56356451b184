// Stand-in for the managed part of MediaLibrary (the maker's FFmpeg engine): Media and Util through Windows.Media and Media Foundation.
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace MediaLibrary
{
    public static partial class Media
    {
        private const uint MF_VERSION = 0x00020070;

        [LibraryImport("mfplat.dll")]
        private static partial int MFStartup(uint version, uint flags);

        [LibraryImport("mfplat.dll")]
        private static partial int MFShutdown();

        /// <summary>
        /// True when the program's path exists and Media Foundation, which plays the media, can be loaded.
        /// </summary>
        public static bool IsEnable(string path)
        {
            return (File.Exists(path) || Directory.Exists(path)) && NativeLibrary.TryLoad("mfplat.dll", out _);
        }

        public static void InitPlayer() { MFStartup(MF_VERSION, 0); }

        public static void QuitPlayer() { MFShutdown(); }

        /// <summary>
        /// 0 for audio, 1 for video (a picture track), -1 when the file holds neither or can't be read.
        /// </summary>
        public static int GetMediaType(string path)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var file = await StorageFile.GetFileFromPathAsync(Util.NormalPath(path));
                    if (0 < (await file.Properties.GetVideoPropertiesAsync()).Width) return 1;
                    return TimeSpan.Zero < (await file.Properties.GetMusicPropertiesAsync()).Duration ? 0 : -1;
                }
                catch (Exception)
                {
                    return -1;
                }
            }).GetAwaiter().GetResult();
        }
    }

    public static class Util
    {
        internal static string NormalPath(string path) => path.StartsWith(@"\\?\") ? path[4..] : path;

        /// <summary>
        /// Seconds as h:mm:ss, hours not wrapping at a day.
        /// </summary>
        public static string TimeConvert(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
        }

        /// <summary>
        /// The album art stored in a music file; index 0 is the only picture that Windows hands out.
        /// </summary>
        public static async Task<List<SoftwareBitmap>> GetAlbumThumbAsync(string path, int index)
        {
            var list = new List<SoftwareBitmap>();
            if (0 != index) return list;
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(NormalPath(path));
                using var thumb = await file.GetThumbnailAsync(ThumbnailMode.MusicView);
                if (thumb is { Type: ThumbnailType.Image })
                {
                    var decoder = await BitmapDecoder.CreateAsync(thumb);
                    list.Add(await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
                }
            }
            catch (Exception) { }
            return list;
        }
    }
}
