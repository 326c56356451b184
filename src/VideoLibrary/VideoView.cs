/*
 * Plays media files through LibVLC and draws video frames into a Win2D composition surface hosted
 * in HostGrid, while VLCControl maps each path to the view that plays it, ignoring case. MediaPlay
 * parses the file first. For video it sets up a pinned frame buffer, a drawing surface and a
 * sprite, and registers Lock, Unlock and Display as LibVLC video callbacks; for audio-only media
 * it shows album art instead. LibVLC decodes each frame into the pinned buffer that Lock hands
 * out, and Display copies that frame onto the surface on the control's dispatcher, letterboxed to
 * fit. InitVLC must finish creating the shared LibVLC instance before MediaPlay can succeed, and
 * ResetView tears down the player, buffer and surface so the view can be reused.
 */
using LibVLCSharp.Shared;
using MediaViewer;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Composition;
using Microsoft.Graphics.DirectX;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using WinUILibrary;
using Windows.Storage;

namespace VideoLibrary
{
    public static class VLCControl
    {
        /// <summary>
        /// Keys are file paths compared without regard to case, so "C:\A.mp4" and "c:\a.mp4" map to
        /// the same view.
        /// </summary>
        static readonly Dictionary<string, VideoView> _vlcList = new Dictionary<string, VideoView>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the view already registered for the path; otherwise it records the given view
        /// for that path and returns null. A first call for "x.mp4" registers its view and yields
        /// null, and a second call yields the first view.
        /// </summary>
        public static VideoView? GetView(string path, VideoView view)
        {
            if (_vlcList.TryGetValue(path, out var registered))
            {
                return registered;
            }

            _vlcList[path] = view;
            return null;
        }

        public static bool Remove(string path)
        {
            return _vlcList.Remove(path);
        }

        /// <summary>
        /// Hides and resets every registered view, then forgets all registrations; each view's
        /// ResetView is called without a path here.
        /// </summary>
        public static void ResetView()
        {
            foreach (var item in _vlcList)
            {
                item.Value.Visibility = Visibility.Collapsed;
                item.Value.ResetView();
            }

            _vlcList.Clear();
        }
    }

    public sealed partial class VideoView : UserControl
    {
        /// <summary>
        /// Being async void, this cannot be awaited, so _libVLC stays null and MediaPlay returns
        /// false until the background construction finishes.
        /// </summary>
        public static async void InitVLC()
        {
            Core.Initialize();

            await Task.Run(() =>
            {
                // オーディオとビデオの初期化などが重いです (~2s)
                // 他の初期化処理と並列化して起動を高速化
                _libVLC = new LibVLC("--no-osd");
            });
        }
        /// <summary>
        /// One LibVLC instance shared by every VideoView; all players are created from it.
        /// </summary>
        static LibVLC? _libVLC;

        private Compositor? _compositor;
        private CompositionGraphicsDevice? _graphicsDevice;
        private CompositionDrawingSurface? _surface;
        private Microsoft.UI.Composition.SpriteVisual? _sprite;

        private uint _width;
        private uint _height;
        private uint _stride;
        /// <summary>
        /// Set after the first MediaPlay hooks the caller's handlers; handlers passed to later
        /// calls are not added.
        /// </summary>
        private bool _eventRegist = false;
        private bool _isInitialized = false;
        /// <summary>
        /// True between Unloaded and the next Loaded or ResetView; frame drawing and event
        /// forwarding stop while it is set.
        /// </summary>
        private bool _isUnloaded = false;

        /// <summary>
        /// Frame pixels written by LibVLC; pinned through _pinnedHandle so its address stays fixed
        /// while LibVLC writes into it.
        /// </summary>
        private byte[] _buffer = Array.Empty<byte>();
        private bool _isPinned;
        private GCHandle _pinnedHandle;
        private MediaPlayer? _player;
        /// <summary>
        /// One Win2D device shared by all views; both the composition graphics device and the
        /// per-frame bitmaps are created from it.
        /// </summary>
        static CanvasDevice _canvasDevice = new CanvasDevice();


        public MediaPlayer? MediaPlayer => _player;
        public delegate void RecycHandler(string path);
        public delegate void TimerHandler(long time);

        event EventHandler? MediaEnded;
        event TimerHandler? EventTimer;
        event RecycHandler? RecycEvent;
        public VideoView()
        {
            this.InitializeComponent();

            this.Loaded += HostGrid_Loaded;
            this.Unloaded += HostGrid_UnLoaded;
            HostGrid.SizeChanged += HostGrid_SizeChanged;
        }

        private void HostGrid_Loaded(object sender, RoutedEventArgs e)
        {
            _isUnloaded = false;
            if (!_isInitialized)
            {
                // The compositor is fetched only once; later Loaded events only resize.
                _compositor = ElementCompositionPreview.GetElementVisual(HostGrid).Compositor;
                _isInitialized = true;
            }


            // Has no effect until InitializeSurface has created a surface.
            ResizeSurface(new Windows.Foundation.Size(HostGrid.ActualWidth, HostGrid.ActualHeight));
            UpdateSpriteSize();
        }

        private void HostGrid_UnLoaded(object sender, RoutedEventArgs e)
        {
            _isUnloaded = true;
        }

        private void HostGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_isInitialized || _surface == null) return;
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;

            ResizeSurface(e.NewSize);
            UpdateSpriteSize();
        }

        private void UpdateSpriteSize()
        {
            if (_sprite == null) return;

            _sprite.Size = new System.Numerics.Vector2(
                (float)HostGrid.ActualWidth,
                (float)HostGrid.ActualHeight);
        }

        private bool InitializeSurface()
        {
            if (_compositor == null) return false;

            // A view that played a video before drops its old device, surface and sprite here.
            _surface?.Dispose();
            _graphicsDevice?.Dispose();
            _sprite?.Dispose();
            _graphicsDevice = CanvasComposition.CreateCompositionGraphicsDevice(_compositor, _canvasDevice);

            // Before layout the actual size can be 0, so both sides are clamped to at least 1; a 0
            // x 0 grid gives a 1 x 1 surface that SizeChanged later resizes.
            double w = Math.Max(1, HostGrid.ActualWidth);
            double h = Math.Max(1, HostGrid.ActualHeight);

            _surface = _graphicsDevice.CreateDrawingSurface(
                new Windows.Foundation.Size(w, h),
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                DirectXAlphaMode.Ignore);

            _sprite = _compositor.CreateSpriteVisual();

            _sprite.Brush = _compositor.CreateSurfaceBrush(_surface);
            _sprite.Size = new System.Numerics.Vector2((float)w, (float)h);

            // Sets the sprite as HostGrid's child visual, replacing the sprite set by any earlier
            // call.
            ElementCompositionPreview.SetElementChildVisual(HostGrid, _sprite);

            return true;
        }

        private void ResizeSurface(Windows.Foundation.Size newSize)
        {
            if (_surface == null) return;
            if (newSize.Width <= 0 || newSize.Height <= 0) return;

            // Fractional layout sizes round up, so 640.4 x 360.2 becomes 641 x 361.
            var sizeInt = new SizeInt32
            {
                Width = (int)Math.Ceiling(newSize.Width),
                Height = (int)Math.Ceiling(newSize.Height)
            };

            _surface.Resize(sizeInt);
        }

        public void SetupBuffer(uint width, uint height)
        {
            _width = width;
            _height = height;
            // Four bytes per pixel, matching the format MediaPlay requests; 1920 x 1080 gives a
            // stride of 7680 and an 8,294,400-byte buffer.
            _stride = width * 4;
            _buffer = new byte[_stride * _height];
            // The previous buffer is unpinned so Lock hands out the new one.
            if (_isPinned)
            {
                _pinnedHandle.Free();
            }
            _pinnedHandle = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
            _isPinned = true;
        }

        /// <summary>
        /// LibVLC callback that stores the pinned buffer's address as the single plane, so each
        /// frame is decoded straight into _buffer; the returned zero is the picture value later
        /// passed to Unlock and Display.
        /// </summary>
        public unsafe nint Lock(nint opaque, nint planes)
        {
            var planeArray = (nint*)planes;
            planeArray[0] = _pinnedHandle.AddrOfPinnedObject();
            return nint.Zero;
        }

        /// <summary>
        /// Nothing to release here, since the buffer stays pinned until SetupBuffer or ResetView.
        /// </summary>
        public void Unlock(nint opaque, nint picture, nint planes)
        {
        }

        /// <summary>
        /// Runs for each finished frame; the early checks skip frames after unload, after
        /// ResetView, or before the surface and buffer exist.
        /// </summary>
        public void Display(nint opaque, nint picture)
        {
            if (_isUnloaded || _buffer == null) return;
            if (!_isPinned || _surface == null || _canvasDevice == null) return;
            if (_width == 0 || _height == 0) return;

            // The surface size is read here, before queuing, and the queued drawing uses this
            // captured value.
            var size = _surface.Size;
            if (size.Width <= 0 || size.Height <= 0) return;

            // Drawing is queued to the control's dispatcher, and the state is checked again inside
            // because ResetView or Unloaded may run before the queued work does.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_isUnloaded || _surface == null || !_isPinned) return;

                using (var session = CanvasComposition.CreateDrawingSession(_surface))
                using (var bmp = CanvasBitmap.CreateFromBytes(
                    _canvasDevice,
                    _buffer,
                    (int)_width,
                    (int)_height,
                    Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized))
                {
                    session.Clear(Colors.Black);

                    float destWidth = (float)size.Width;
                    float destHeight = (float)size.Height;
                    float srcWidth = (float)_width;
                    float srcHeight = (float)_height;
                    // Uniform scale that fits the frame inside the surface, which is then centred.
                    // A 640 x 480 frame on a 1280 x 720 surface gives scale min(2, 1.5) = 1.5, a
                    // 960 x 720 image and offsets 160 and 0, leaving black bars left and right.
                    float scale = Math.Min(destWidth / srcWidth, destHeight / srcHeight);
                    float renderWidth = srcWidth * scale;
                    float renderHeight = srcHeight * scale;
                    float offsetX = (destWidth - renderWidth) / 2f;
                    float offsetY = (destHeight - renderHeight) / 2f;

                    var rect = new Rect(offsetX, offsetY, renderWidth, renderHeight);
                    session.DrawImage(bmp, rect);
                }
            });
        }

        /// <summary>
        /// Returns false when LibVLC is not ready, the path is empty, a video surface cannot be
        /// created, or no video track is found. Otherwise the media is attached to a new player,
        /// but Play is not called here.
        /// </summary>
        public async Task<bool> MediaPlay(string path, EventHandler mediaEnded, TimerHandler eventTimer, RecycHandler recycEvent)
        {
            if (_libVLC == null || string.IsNullOrEmpty(path))
                return false;

            if (_eventRegist == false)
            {
                MediaEnded += mediaEnded;
                EventTimer += eventTimer;
                RecycEvent += recycEvent;
                _eventRegist = true;
            }

            // Any previous player and its media are stopped and disposed before a new player is
            // made.
            if (_player != null)
            {
                _player.Stop();
                _player.Media?.Dispose();
                _player.Dispose();
            }

            // Strips the extended-length prefix so LibVLC gets a normal path: "\\?\C:\v.mp4"
            // becomes "C:\v.mp4".
            int prefixindex = path.StartsWith(@"\\?\") ? @"\\?\".Length : 0;
            var media = new Media(_libVLC, path.Substring(prefixindex), FromType.FromPath);
            _player = new MediaPlayer(_libVLC);
            // Tracks are only filled in after parsing, so the track checks below must come after
            // this await.
            await media.Parse();

            var tracks = media.Tracks;
            bool video = tracks.Any(t => t.TrackType == TrackType.Video);
            bool audio = tracks.Any(t => t.TrackType == TrackType.Audio);
            if (video)
            {
                if (InitializeSurface() == false)
                    return false;
                // Album art left from an audio file would cover the video.
                AlbumArtImage.Source = null;
                AlbumArtImage.Visibility = Visibility.Collapsed;

                // The callbacks are set before the media is attached to the player further down.
                _player.SetVideoCallbacks(Lock, Unlock, Display);
                var track = tracks?.FirstOrDefault(t => t.TrackType == TrackType.Video);
                if (track == null)
                    return false;

                uint width = track.Value.Data.Video.Width;
                uint height = track.Value.Data.Video.Height;
                SetupBuffer(width, height);

                // The pitch passed matches the stride SetupBuffer used, so LibVLC's rows line up
                // with the buffer.
                _player.SetVideoFormat("RV32", width, height, width * 4);
            }
            else if(audio)
            {

                // Audio-only media shows a 256 x 256 thumbnail, or the bundled music icon when
                // none is returned.
                SoftwareBitmapSource? sbs = await Thumbnail.GetThumbnailUnifiedAsync(path, 256, 256);
                if(sbs == null)
                {
                    AlbumArtImage.Source = new BitmapImage(new(@"ms-appx:///Resources/music.png"));
                }
                else
                {
                    AlbumArtImage.Source = sbs;
                }
                AlbumArtImage.Visibility = Visibility.Visible;
            }

            _player.Media = media;
            // These handlers are attached to the new player on every call, and the player they
            // were attached to before has already been disposed.
            MediaPlayer?.TimeChanged += (s, e) =>
            {
                if (_isUnloaded)
                    return;
                EventTimer?.Invoke(e.Time);
            };

            MediaPlayer?.EndReached += (s, e) =>
            {
                if (_isUnloaded)
                    return;
                MediaEnded?.Invoke(this, EventArgs.Empty);
            };
            return true;
        }

        public async Task<bool> ToClipboard()
        {
            // When album art is shown, that image is copied. Otherwise a snapshot of the current
            // video frame is saved as SnapShot.png in the work folder and copied from there.
            if (AlbumArtImage.Visibility == Visibility.Visible)
            {
                return await MediaViewer.Util.CopyImageControlToClipboardAsync(AlbumArtImage);
            }
            else
            {
                string save = Path.Combine(App.WorkFolder, "SnapShot.png");
                if (MediaPlayer != null && MediaPlayer.TakeSnapshot(0, save, 0, 0))
                {
                    // Waits 100 ms after TakeSnapshot before reading the file back.
                    await Task.Delay(100);
                    await MediaViewer.Util.CopyImageToClipboardAsync(save);
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Tears down playback so a later MediaPlay can reuse the view. RecycEvent receives the
        /// path first, and that path is null when this is called from VLCControl.ResetView.
        /// </summary>
        public void ResetView(string? path = null)
        {
            if (_player != null)
            {
                RecycEvent?.Invoke(path!);
                _player.Stop();
                _player.Media?.Dispose();
                _player.Dispose();
                _player = null;
            }
            AlbumArtImage.Source = null;
            AlbumArtImage.Visibility = Visibility.Collapsed;
            if (_isPinned == true)
            {
                _pinnedHandle.Free();
                _isPinned = false;
            }
            // With the buffer unpinned and the dimensions zeroed, any Display call that still
            // arrives returns early.
            _buffer = null!;
            _width = _height = 0;
            _surface?.Dispose();
            _surface = null;
            _graphicsDevice?.Dispose();
            _graphicsDevice = null;
            _sprite = null;
            // Cleared so frames and events are not suppressed if the view is reused without a
            // fresh Loaded.
            _isUnloaded = false;
        }
    }
}
