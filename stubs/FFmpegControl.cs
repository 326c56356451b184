// Plain stand-in for MediaLibrary's FFmpegControl (the maker's FFmpeg renderer): plays through Windows.Media.Playback
// in a MediaPlayerElement; frames come from MediaComposition. It has no stereo/VR renderer.
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace MediaLibrary
{
    public sealed class FFmpegControl : Grid, IDisposable
    {
        private readonly MediaPlayerElement _element = new() { Stretch = Stretch.Uniform };
        private readonly MediaPlayer _player = new();
        private StorageFile? _file;
        private int _lastSecond = -1;

        /// <summary>
        /// Once a second while playing: the seconds played and the seconds left.
        /// </summary>
        public event Action<double, double>? MediaTimer;
        public event EventHandler? MediaEnded;

        public string? Path { get; private set; }
        public bool IsAudioFile { get; private set; }
        public bool ExistAlbum { get; private set; }
        public bool StereoType => false;
        public bool Stoped { get; private set; } = true;
        public bool Playing => MediaPlaybackState.Playing == _player.PlaybackSession.PlaybackState;
        public TimeSpan TotalDuration => _player.PlaybackSession.NaturalDuration;
        public TimeSpan Position
        {
            get => _player.PlaybackSession.Position;
            set => _player.PlaybackSession.Position = value;
        }

        public FFmpegControl()
        {
            _element.SetMediaPlayer(_player);
            Children.Add(_element);
            _player.MediaEnded += (s, e) =>
            {
                Stoped = true;
                MediaEnded?.Invoke(this, EventArgs.Empty);
            };
            _player.PlaybackSession.PositionChanged += (s, e) =>
            {
                int second = (int)s.Position.TotalSeconds;
                if (second == _lastSecond) return;
                _lastSecond = second;
                MediaTimer?.Invoke(s.Position.TotalSeconds, (s.NaturalDuration - s.Position).TotalSeconds);
            };
        }

        public void InitControl(int width, int height)
        {
            if (0 < width && 0 < height) PanelSizeChange(new Size(width, height));
        }

        public void PanelSizeChange(Size size)
        {
            Width = size.Width;
            Height = size.Height;
        }

        /// <summary>
        /// Opens the file and moves to startSeconds; false when it can't be played.
        /// </summary>
        public async Task<bool> Open(string path, double startSeconds)
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(Util.NormalPath(path));
                IsAudioFile = 0 == (await file.Properties.GetVideoPropertiesAsync()).Width;
                using (var thumb = IsAudioFile ? await file.GetThumbnailAsync(ThumbnailMode.MusicView) : null)
                {
                    ExistAlbum = thumb is { Type: ThumbnailType.Image };
                }
                var opened = new TaskCompletionSource<bool>();
                TypedEventHandler<MediaPlayer, object> onOpened = (s, e) => opened.TrySetResult(true);
                TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> onFailed = (s, e) => opened.TrySetResult(false);
                _player.MediaOpened += onOpened;
                _player.MediaFailed += onFailed;
                _player.Source = MediaSource.CreateFromStorageFile(file);
                bool ok = await opened.Task;
                _player.MediaOpened -= onOpened;
                _player.MediaFailed -= onFailed;
                if (!ok) return false;
                _player.PlaybackSession.Position = TimeSpan.FromSeconds(startSeconds);
                _file = file;
                Path = path;
                Stoped = false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Play()
        {
            _player.Play();
            Stoped = false;
        }

        public void Pause() { _player.Pause(); }

        public void Stop()
        {
            _player.Pause();
            _player.Source = null;
            Stoped = true;
        }

        /// <summary>
        /// Copies the frame at the current position to the clipboard when clipboard is set; false when there is none.
        /// </summary>
        public async Task<bool> Screenshot(bool clipboard)
        {
            var frame = await Frame(0, 0);
            if (frame is null) return false;
            if (clipboard)
            {
                var data = new DataPackage();
                data.SetBitmap(RandomAccessStreamReference.CreateFromStream(frame));
                Clipboard.SetContent(data);
            }
            return true;
        }

        /// <summary>
        /// The frame at the current position, full size or the size of the control.
        /// </summary>
        public async Task<SoftwareBitmap?> GetThumbnail(bool fullSize)
        {
            using var frame = fullSize ? await Frame(0, 0) : await Frame((int)ActualWidth, (int)ActualHeight);
            if (frame is null) return null;
            var decoder = await BitmapDecoder.CreateAsync(frame);
            return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }

        private async Task<ImageStream?> Frame(int width, int height)
        {
            if (_file is null || IsAudioFile) return null;
            try
            {
                var composition = new MediaComposition();
                composition.Clips.Add(await MediaClip.CreateFromFileAsync(_file));
                return await composition.GetThumbnailAsync(Position, width, height, VideoFramePrecision.NearestFrame);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The plain player has no stereo renderer, so the view can't be turned.
        /// </summary>
        public void OperationVR(float pitch, float yaw, float fov, float roll) { }

        public void DetachSwapChain() { _element.SetMediaPlayer(null); }

        public void Dispose() { _player.Dispose(); }
    }
}
