/*
 * Caches a thumbnail and a seek position per path in one static dictionary shared by all callers,
 * and holds two shared background brushes. Entries are created by UpdateSeek or GetTimeSpan, and
 * SetThumbnail only fills an entry that already exists. SetThumbnail, Remove and ResetView each
 * dispose a cached SoftwareBitmapSource before replacing or dropping it.
 */
using System;
using System.Collections.Generic;
using static Microsoft.UI.Colors;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MediaViewer
{
    public class MediaData
    {
        public ImageSource Thumb;
        public TimeSpan Seek = TimeSpan.Zero;
    }

    public static class MediaControl
    {
        /// <summary>
        /// Keys compare case-insensitively, so C:\A.mp4 and c:\a.MP4 share one entry.
        /// </summary>
        static readonly Dictionary<string, MediaData> _mediaList = new(StringComparer.OrdinalIgnoreCase);

        static SolidColorBrush _audioBack = new SolidColorBrush(Wheat);
        static SolidColorBrush _videoBack = new SolidColorBrush(Black);
        public static SolidColorBrush AudioBack => _audioBack;
        public static SolidColorBrush VideoBack => _videoBack;

        public static void UpdateSeek(string path, TimeSpan sec)
        {
            if (!_mediaList.TryGetValue(path, out var val))
                _mediaList[path] = new MediaData { Seek = sec };
            else
                val.Seek = sec;
        }

        /// <summary>
        /// A miss inserts an empty entry, so a later SetThumbnail for this path is stored instead
        /// of ignored.
        /// </summary>
        public static TimeSpan GetTimeSpan(string path)
        {
            if (!_mediaList.TryGetValue(path, out var val))
            {
                _mediaList[path] = new MediaData();
                return TimeSpan.Zero;
            }
            else
                return val.Seek;
        }

        public static void SetThumbnail(string path, ImageSource thumb)
        {
            // Unknown paths are ignored, and the previous bitmap is disposed before it is
            // replaced.
            if (!_mediaList.TryGetValue(path, out var val)) return;
            if (_mediaList[path].Thumb is Microsoft.UI.Xaml.Media.Imaging.SoftwareBitmapSource bmp0) bmp0.Dispose();
            _mediaList[path].Thumb = thumb;
        }

        public static ImageSource GetThumbnail(string path)
        {
            if (!_mediaList.TryGetValue(path, out var val)) return null;
            return val.Thumb;
        }

        /// <summary>
        /// Returns false when the path had no entry.
        /// </summary>
        public static bool Remove(string path)
        {
            if (_mediaList.TryGetValue(path, out var val) && val.Thumb is Microsoft.UI.Xaml.Media.Imaging.SoftwareBitmapSource bmp) bmp.Dispose();
            return _mediaList.Remove(path);
        }

        /// <summary>
        /// Disposes each cached bitmap, then empties the cache, which also drops every stored seek
        /// position.
        /// </summary>
        public static void ResetView()
        {
            foreach (var iv in _mediaList)
            {
                if (iv.Value.Thumb is Microsoft.UI.Xaml.Media.Imaging.SoftwareBitmapSource bmp)
                {
                    bmp.Dispose();
                    iv.Value.Thumb = null;
                }
            }
            _mediaList.Clear();
        }
    }
}
