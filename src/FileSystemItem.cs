/*
 * Wraps a file or directory snapshot for display, taken from FileInfo or DirectoryInfo or copied
 * from another item, and classifies it as image, audio or video. Classification prefers a type
 * stored by SetType or copied by Set, and otherwise falls back to DetermineMediaType on the file
 * extension. Folders, cloud placeholders and items without a path never match any type. GetTipInfo
 * uses that classification to choose which media details to read for a multi-line tooltip, and
 * IconGlyph maps an ItemKind to its icon.
 */
using System.Runtime.CompilerServices;
using WinUILibrary;
using MediaViewer.Properties;
using FileAttributes = System.IO.FileAttributes;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MediaViewer
{
    public class FileSystemItem : ViewModelBase
    {
        /// <summary>
        /// Extensions that name a single media kind. All four sets ignore case, so ".JPG" matches
        /// ".jpg".
        /// </summary>
        private static readonly HashSet<string> PureImageExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".ico", ".svg",
            ".pbm", ".pgm", ".ppm"
        };

        private static readonly HashSet<string> PureAudioExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".wma", ".flac", ".aac", ".alac", ".aiff"
        };

        private static readonly HashSet<string> PureVideoExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mpg", ".mpeg", ".m2ts", ".ts", ".flv"
        };

        /// <summary>
        /// Containers that may hold either sound or pictures; DetermineMediaType resolves them
        /// either by guessing from the name or by probing the file.
        /// </summary>
        private static readonly HashSet<string> AmbiguousExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".m4a", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".asf", ".ogg"
        };

        private ItemKind _kind;
        /// <summary>
        /// Unknown means no type has been stored, so CheckType classifies from the extension on
        /// every call.
        /// </summary>
        private MediaType _mediaType = MediaType.Unknown;

        /// <summary>
        /// Neither constructor sets Kind or a media type; both start unset.
        /// </summary>
        public FileSystemItem(FileInfo info)
        {
            Name = info.Name;
            Path = info.FullName;
            Update = info.LastWriteTime;
            Attrib = info.Attributes;
        }

        public FileSystemItem(DirectoryInfo info)
        {
            Name = info.Name;
            Path = info.FullName;
            Update = info.LastWriteTime;
            Attrib = info.Attributes;
        }

        public FileSystemItem(FileSystemItem data) { Set(data); }
        /// <summary>
        /// Copies the file snapshot and any stored media type, but leaves Kind unchanged.
        /// </summary>
        public void Set(FileSystemItem data)
        {
            Name = data.Name;
            Path = data.Path;
            Update = data.Update;
            Attrib = data.Attrib;
            // Copying _mediaType carries over a detected type, so the copy does not have to classify
            // the file again.
            _mediaType = data._mediaType;
        }

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        private string _path = string.Empty;
        public string Path
        {
            get => _path;
            set => SetProperty(ref _path, value, ignore: false, "NormalPath");
        }
        /// <summary>
        /// Drops the first four characters, the length of the \\?\ prefix, so Path is expected to
        /// carry that prefix; for example, \\?\C:\a.png gives C:\a.png.
        /// </summary>
        public string NormalPath => _path.Substring(@"\\?\".Length);

        public DateTime Update { get; private set; }
        public FileAttributes Attrib { get; private set; } = 0;
        public bool IsFolder => (FileAttributes.Directory & Attrib) != 0;
        // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
        public bool IsCloud => ((FileAttributes)0x400000 & Attrib) != 0;
        /// <summary>
        /// Two items are equal when their prefix-free paths match ignoring case, so C:\A.PNG equals
        /// c:\a.png.
        /// </summary>
        public bool Equals(FileSystemItem? other) { return NormalPath.Equals(other!.NormalPath, StringComparison.OrdinalIgnoreCase); }


        public FileSystemItem Data => this;
        public ItemKind Kind
        {
            get => _kind;
            set => SetProperty(ref _kind, value);
        }
        public void SetType(MediaType type) { _mediaType = type; }

        

        /// <summary>
        /// The pure sets are checked first. For an ambiguous extension, extend=true guesses from
        /// the name alone: .m4a and .ogg give Audio and the others give Video, so clip.MKV gives
        /// Video. extend=false opens the file through MediaLibrary, where 0 means Audio and 1 means
        /// Video. Any other result falls through to Unknown, as does an extension found in no set.
        /// </summary>
        public static MediaType DetermineMediaType(string path, bool extend = true)
        {
            string ext = System.IO.Path.GetExtension(path);

            if (PureImageExts.Contains(ext)) { return MediaType.Image; }
            if (PureAudioExts.Contains(ext)) { return MediaType.Audio; }
            if (PureVideoExts.Contains(ext)) { return MediaType.Video; }

            if (AmbiguousExts.Contains(ext)) 
            {
                if (extend)
                {
                    // ToLower is needed here because these comparisons are ordinal, unlike the
                    // case-ignoring sets.
                    if (".m4a" != ext.ToLower() && ".ogg" != ext.ToLower()) { return MediaType.Video; }
                    return MediaType.Audio;
                }
                else
                {
                    int res = MediaLibrary.Media.GetMediaType(path);
                    if (0 == res) { return MediaType.Audio; }
                    if (1 == res) { return MediaType.Video; }
                }
            }
           
            return MediaType.Unknown;
        }

        /// <summary>
        /// A stored type wins over the extension. This path uses the default extend=true, so it
        /// never probes the file, and it does not store its result.
        /// </summary>
        public bool CheckType(MediaType type)
        {
            // Folders, cloud placeholders and pathless items match no type, so IsOther is true for
            // all of them.
            if (IsFolder || IsCloud || string.IsNullOrEmpty(Path)) { return false; }
            if(MediaType.Unknown != _mediaType)
            {
                return type == _mediaType;
            }

            return type == DetermineMediaType(Path);
        }
        public bool IsImage => CheckType(MediaType.Image);
        public bool IsAudio => CheckType(MediaType.Audio);
        public bool IsVideo => CheckType(MediaType.Video);
        public bool IsOther => !IsImage && !IsVideo && !IsAudio;
        /// <summary>
        /// Opacity for display: 1 for visible items and 0.4 for hidden ones.
        /// </summary>
        public double Hiden => (FileAttributes.Hidden & Attrib) == 0 ? 1 : 0.4;
       
        /// <summary>
        /// Builds size, dates and attribute names, then appends details for the first of video,
        /// audio or image that matches. Any exception is swallowed, and the method returns whatever
        /// text was built before it, or an empty string if none was.
        /// </summary>
        public async Task<string> GetTipInfo()
        {
            string tip = string.Empty;
            if (!string.IsNullOrEmpty(Path))
            {
                try
                {
                    FileInfo info = new(Path);
                    string attrib = ((FileAttributes.ReadOnly & info.Attributes) != 0 ? "ReadOnly " : "") +
                    ((FileAttributes.Hidden & info.Attributes) != 0 ? "Hidden " : "") +
                    ((FileAttributes.System & info.Attributes) != 0 ? "System " : "") +
                    ((FileAttributes.Archive & info.Attributes) != 0 ? "Archive " : "") +
                    ((FileAttributes.Normal & info.Attributes) != 0 ? "Normal " : "") +
                    ((FileAttributes.Temporary & info.Attributes) != 0 ? "Temporary " : "") +
                    ((FileAttributes.Compressed & info.Attributes) != 0 ? "Compressed " : "") +
                    ((FileAttributes.Encrypted & info.Attributes) != 0 ? "Encrypted" : "");

                    tip = $"Size: {Util.ToReadableSize(info.Length)}\n" +
                        $"Created: {info.CreationTime}\nUpdated: {info.LastWriteTime}\nAttribute: {attrib}";

                    if (IsVideo)
                    {
                        VideoMediaProperties video = await MediaResolver.GetVideoProperties(Path);
                        tip += $"\nFrame: {video.Width} x {video.Height} ({video.Type})";
                        // Integer division truncates, so a data rate of 2500999 shows as 2500kbps.
                        tip += $"\nBitrate: {video.DataRate / 1000}kbps";
                        tip += $"\nFrame Rate: {video.FrameRate:F2}/sec";
                        tip += $"\nDuration: {video.Duration:hh\\:mm\\:ss}";
                    }
                    else if (IsAudio)
                    {
                        MusicMediaProperties music = MediaResolver.GetMusicProperties(Path);

                        tip += $"\nTitle: {music.Title}";
                        tip += $"\nArtist: {music.Artist}";
                        tip += $"\nAlbum: {music.Album}";
                        tip += $"\nTrack: #{music.TrackNumber}";
                        tip += $"\nGenre: {string.Join(", ", music.Genre)}";
                        // Divides as a double and rounds when formatting, so 127600 shows as
                        // 128kbps.
                        tip += $"\nBitrate: {music.Bitrate / 1000.0:N0}kbps";
                        tip += $"\nDuration: {music.Duration:hh\\:mm\\:ss}";
                    }
                    else if (IsImage)
                    {
                        // The storage API is given the path without the \\?\ prefix.
                        StorageFile file = await StorageFile.GetFileFromPathAsync(NormalPath);
                        using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
                        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                        // Only Rgba16 and Rgba8 map to a bit depth; every other pixel format
                        // reports 0.
                        uint depth = decoder.BitmapPixelFormat switch
                        {
                            BitmapPixelFormat.Rgba16 => 16,
                            BitmapPixelFormat.Rgba8 => 8,
                            _ => 0,
                        };

                        tip += $"\nFrame: {decoder.PixelWidth} x {decoder.PixelHeight}";
                        tip += $"\nDPI: {decoder.DpiX:F2} x {decoder.DpiY:F2}";
                        tip += $"\nDepth: {depth}";
                    }
                }
                catch { }
            }

            return tip;
        }

        /// <summary>
        /// Unlisted kinds fall back to the plain file glyph.
        /// </summary>
        public static string IconGlyph(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Cloud: return IconHelper.CloudGlyph;
                case ItemKind.Folder: return IconHelper.FolderGlyph;
                case ItemKind.File: return IconHelper.FileGlyph;

                case ItemKind.Audio: return IconHelper.AudioGlyph;
                case ItemKind.Video: return IconHelper.VideoGlyph;
                case ItemKind.Played: return IconHelper.PlayedGlyph;
                case ItemKind.Paused: return IconHelper.PausedGlyph;
                default: return IconHelper.FileGlyph;
            }
        }
    }
    /// <summary>
    /// Video details read by MediaResolver. GetTipInfo prints Type, Width, Height, DataRate,
    /// FrameRate and Duration, and does not consult IsSuccess.
    /// </summary>
    public record VideoMediaProperties(
         string Type,
         uint Width,
         uint Height,
         long DataRate,
         double FrameRate,
         TimeSpan Duration,
         bool IsSuccess);

    /// <summary>
    /// Audio tags and stream data read by MediaResolver; as with video, GetTipInfo does not check
    /// IsSuccess before printing the fields.
    /// </summary>
    public record MusicMediaProperties(
        string Title,
        string Artist,
        string Album,
        string TrackNumber,
        string Genre,
        long Bitrate,
        TimeSpan Duration,
        bool IsSuccess);
}
