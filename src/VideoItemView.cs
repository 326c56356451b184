/*
 * A WinUI list-item view that plays one audio or video file at a time through a single
 * FFmpegControl, which every instance shares through a static field. The first instance creates
 * the control and hooks its timer and end events. A play click moves the control out of whichever
 * view's Container held it into this one, restores that old view's thumbnail, opens the file and
 * starts it. MediaViewModel.CurrentPlayingView marks the active view, and the static helpers pause
 * it, store its seek position and thumbnail in MediaControl, and flip its item Kind. FreeControl
 * disposes the shared control.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using MediaLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using WinUILibrary;

namespace MediaViewer
{
	public sealed partial class VideoItemView : UserControl, IComponentConnector
	{
		private readonly ItemViewHelper _helper;
		/// <summary>
		/// Shared by all views; only the first constructor call creates it.
		/// </summary>
		private static FFmpegControl FFmpegCtrl;
		/// <summary>
		/// Non-null only while this view's Container hosts the shared control. ActivatePlayback
		/// sets it, and DeactivatePlayback clears it, as does another view taking the control.
		/// </summary>
		public FFmpegControl FFmpeg;
		public FFmpegControl MediaPlayer => FFmpeg;
		public bool Playing => null != FFmpeg && FFmpeg.Playing;
		public string Glyph
		{
			set => Icon.Glyph = value;
		}

		public VideoItemView()
		{
			this.InitializeComponent();
			_helper = new ItemViewHelper(this, Icon);

			// Only the first view subscribes, so both handlers run as that view's instance
			// methods. That is why they act on CurrentPlayingView rather than on this.
			if (null == FFmpegCtrl)
			{
				FFmpegCtrl = new FFmpegControl();
				FFmpegCtrl.MediaTimer += Player_MediaTimer;
				FFmpegCtrl.MediaEnded += Player_MediaEnded;
			}

			// VideoItemView åˆæœŸåŒ–å¾Œã« FFmpegControl ã‚’é…ç½®
			Loaded += (s, e) =>
			{
				// Runs on every view's Loaded, sizing the shared control to this view's Container
				// with the sizes truncated to int.
				FFmpegCtrl.InitControl((int)Container.ActualWidth, (int)Container.ActualHeight);

				if (DataContext is FileSystemItem item)
				{
					ImageSource thumb = MediaControl.GetThumbnail(item.Path);
					SetThumbnail(thumb, item);
				}
			};

			Unloaded += (s, e) =>
			{
				// Releases the shared control if this view is hosting it when unloaded.
				DeactivatePlayback();
			};

			this.SizeChanged += (s, e) =>
			{
				this.PanelSizeChange(this.FFmpeg, new Size(Container.ActualWidth, Container.ActualHeight));
			};
		}

		// ã‚³ãƒ³ãƒ†ãƒŠã‚µã‚¤ã‚ºå¤‰æ›´æ™‚ã®å‡¦ç†ï¼ˆç ´ç¶»é˜²æ­¢å‡¦ç†ã®å‰ã§ã€ã‚µã‚¤ã‚ºæ¯”ç‡ãŒæ¥µç«¯ãªã‚µã‚¤ã‚ºã§ã‚‚ã€å…ˆã«ãºã‚¢ã‚¹ãƒšã‚¯ãƒˆæ¯”2:1ãªã‚‰å®Ÿè¡Œï¼‰
		private void PanelSizeChange(FFmpegControl ctrl, Size size)
		{
			if (null == ctrl)return; // ãƒŒãƒ«ãƒ»ãƒã‚¤ãƒ³ã‚¿ä¾‹å¤–ã‚’é˜²æ­¢ã—ã€å¸¸ã«æœ‰åŠ¹ãªã‚¤ãƒ³ã‚¹ã‚¿ãƒ³ã‚¹ã‚’ä½¿ç”¨ã™ã‚‹

			// A zero height divides by 1 instead. For example, 300x200 gives 1.5 and is forwarded,
			// while 400x200 gives 2.0 and returns without resizing. Only ratios from 1.4 to 1.6
			// reach the control.
			double ratio = size.Width / (0d < size.Height ? size.Height : 1d);
			if (1.6 < ratio || ratio < 1.4) return;

			ctrl.PanelSizeChange(size);
		}

		// ã‚¢ãƒ—ãƒªçµ‚äº†ã«ä¼´ã£ã¦ã€ãƒ»ã‚¹ãƒ¯ãƒƒãƒ—ãƒã‚§ã‚¤ãƒ³ãƒ»ãƒã‚¤ãƒ³ã‚¿ãƒ»SoftwareBitmapãƒ»FFmpegControlãƒ»FFmpeg_MediaTimerã‚¢ãƒ‰ãƒ¬ã‚¹ã‚’ç ´æ£„ã™ã‚‹ã“ã¨
		public static void FreeControl()
		{
			// Does nothing if no view was ever constructed.
			if (null == FFmpegCtrl) return; // WinUIãƒ©ã‚¤ãƒ–ãƒ©ãƒªã®ãƒ¡ãƒ¢ãƒªãƒªãƒ¼ã‚¯ãƒ»ã‚¯ãƒ©ãƒƒã‚·ãƒ¥ï¼ˆByteArray[4294967296]ï¼‰å¯¾ç­–ã§ã€ã‚¢ãƒ—ãƒªçµ‚äº†ç›´å‰ã§å®Ÿè¡Œ

			FFmpegCtrl.DetachSwapChain();
			FFmpegCtrl.Dispose(); // å›ºæœ‰ã®ãƒªãƒ¼ã‚¯ãƒ»ã‚¯ãƒ©ãƒƒã‚·ãƒ¥å¯¾ç­–ã§ã€ç ´æ£„
		}

		/// <summary>
		/// A non-null image marks an audio or video item Played, and a null image sets it back to
		/// Audio or Video. The icon is refreshed either way, but the thumbnail panel is shown only
		/// for a non-null image.
		/// </summary>
		public void SetThumbnail(ImageSource image, FileSystemItem item)
		{
			// éŸ³å£°ãƒ»å‹•ç”»ã¯ã‚µãƒ ãƒã¯Playedã®ã¿
			if (item.IsAudio) item.Kind = (null != image) ? ItemKind.Played : ItemKind.Audio;
			if (item.IsVideo) item.Kind = (null != image) ? ItemKind.Played : ItemKind.Video;
			// åŒæ™‚ã«ã‚¢ã‚¤ã‚³ãƒ³ã‚’ã‚»ãƒƒãƒˆ
			Icon.Glyph = FileSystemItem.IconGlyph(item.Kind);

			if (null == image) return;

			ThumbnImage.Source = image;
			ThumbnPanel.Background = item.IsAudio ? MediaControl.AudioBack : MediaControl.VideoBack;
			ThumbnPanel.Visibility = Visibility.Visible;
			ThumbnImage.Visibility = Visibility.Visible;
		}

		public void ResetThumb()
		{
			ThumbnImage.Source = null;
			ThumbnPanel.Visibility = Visibility.Collapsed;
			ThumbnImage.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Video, or audio with album art, first tries the control's Screenshot. If that fails, or
		/// the file is audio without art, the thumbnail panel is copied instead.
		/// </summary>
		public async Task<bool> ToClipboard()
		{
			if (null == FFmpeg) return false;
			if (!FFmpeg.IsAudioFile || FFmpeg.ExistAlbum) { 
				if (await FFmpeg.Screenshot(true)) return true;
				// ãƒ»ã‚¯ãƒªãƒƒãƒ—ãƒœãƒ¼ãƒ‰åŒ–ã¯å¨åŠ›ãŒå¼±ã„ï¼Œé¨™ã•ã‚Œã‚„ã™ã„ãŸã‚ã€ã‚¹ã‚¯ãƒªãƒ¼ãƒ³ã‚·ãƒ§ãƒƒãƒˆã®ã¿ã¨ã™ã‚‹
			}
			return await Util.CopyImageControlToClipboardAsync(ThumbnPanel);  // æ˜ åƒä»¥å¤–
		}

		public void Hide()
		{
			if (null != FFmpeg) FFmpeg.Visibility = Visibility.Collapsed;
			ThumbnPanel.Visibility = Visibility.Collapsed;
			ThumbnImage.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Grabs the current video frame and caches it in MediaControl under the file path. Audio
		/// and files no longer on disk are skipped.
		/// </summary>
		public async Task RegThumbnail(FFmpegControl ffmpeg)
		{
			if (ffmpeg != null && !ffmpeg.IsAudioFile && File.Exists(ffmpeg.Path))
			{
				SoftwareBitmap bitmap = await ffmpeg.GetThumbnail(false);
				if (null != bitmap)
				{
					SoftwareBitmapSource source = new SoftwareBitmapSource();
					await source.SetBitmapAsync(bitmap);
					MediaControl.SetThumbnail(ffmpeg.Path, source);
				}
			}
		}

		// ãƒ¡ãƒ‡ã‚£ã‚¢ã‚ªãƒ¼ãƒ—ãƒ³ ï¼ˆã‚¨ãƒ©ãƒ¼ã®å¯èƒ½æ€§ï¼šã‚¹ãƒ¬ãƒ¼ã‚¸ã‚’é–‹æ”¾ã—ãŸãŸã‚ï¼‰ã€TRUE:æ­£å¸¸ã‚ªãƒ¼ãƒ—ãƒ³
		private async Task<(bool, MediaType)> MediaOpen(string path)
		{
			// Resizes before opening and passes the duration MediaControl holds for the path. A
			// failed open drops the path from MediaControl and returns (false, Unknown).
			if(null == FFmpegCtrl) return (false, MediaType.Unknown);

			// ã‚³ãƒ³ãƒ†ãƒŠã®ã‚µã‚¤ã‚ºã§ FFmpeg ã‚’ãƒªã‚µã‚¤ã‚ºï¼ˆç ´ç¶»é˜²æ­¢å‡¦ç†ã‚ˆã‚Šå¾Œã§å®Ÿè¡Œï¼‰
			this.PanelSizeChange(FFmpegCtrl, new Size(Container.ActualWidth, Container.ActualHeight));
			if (!await FFmpegCtrl.Open(path, MediaControl.GetTimeSpan(path).TotalSeconds))
			{
				MediaControl.Remove(path);
				return (false, MediaType.Unknown);
			}

			if (FFmpegCtrl.IsAudioFile)
			{
				if (FFmpegCtrl.ExistAlbum)
				{
					List<SoftwareBitmap> sources = await MediaLibrary.Util.GetAlbumThumbAsync(path, 0);
					// An empty album list leaves the previous thumbnail in place.
					if (0 < sources.Count)
					{
						SoftwareBitmap bitmap = sources[0];
						SoftwareBitmapSource source = new SoftwareBitmapSource();
						await source.SetBitmapAsync(bitmap);
						// Disposed only after SetBitmapAsync has completed.
						bitmap?.Dispose();
						MediaControl.SetThumbnail(path, source);
						ThumbnImage.Source = source;
					}
				}
				else
				{
					MediaControl.SetThumbnail(path, App.NoAlbumImage);
					ThumbnImage.Source = App.NoAlbumImage;
				}
				// Audio hides the video surface and shows album art, or App.NoAlbumImage, on the
				// audio background.
				FFmpegCtrl.Visibility = Visibility.Collapsed;
				ThumbnPanel.Background = MediaControl.AudioBack;
				ThumbnPanel.Visibility = Visibility.Visible;
				ThumbnImage.Visibility = Visibility.Visible;

				return (true, MediaType.Sound);
			}
			else{
				// Video shows the control itself and hides the thumbnail.
				FFmpegCtrl.Visibility = Visibility.Visible;
				ThumbnPanel.Background = MediaControl.VideoBack;
				ThumbnPanel.Visibility = Visibility.Collapsed;
				ThumbnImage.Visibility = Visibility.Collapsed;

				return (true, MediaType.Movie);
			}
		}

		// å†ç”Ÿãƒœã‚¿ãƒ³ã‚¯ãƒªãƒƒã‚¯ï¼šæ¤œå‡ºï¼ˆæœ€åˆã®ã‚¯ãƒªãƒƒã‚¯ï¼‰æ™‚ã¯å¾©å¸°ã€ä»–ã¯ä¸€æ™‚åœæ­¢
		private async void VideoPlayButton_Click(object sender, RoutedEventArgs e)
		{
			// Only one view can hold the shared control. If another view is playing, this.FFmpeg
			// is null, so that view is paused and saved, and this one is activated. If this view
			// is playing, it is paused and hasPausedResume skips Play, so the click acts as pause.
			// A stopped view reopens from zero, and a paused one resumes.
			FileSystemItem data = DataContext as FileSystemItem;
			if (data is null) return; // å†ç”Ÿå¯èƒ½æ¡ä»¶ã‚’ãƒã‚§ãƒƒã‚¯
			if (data.IsVideo) { ThumbnPanel.Visibility = Visibility.Collapsed; ThumbnImage.Visibility = Visibility.Collapsed; }
			string path = data.Path;
			try
			{
				// å†ç”Ÿä¸­ã®ã‚¢ã‚¤ãƒ†ãƒ ãŒã‚ã‚‹ãªã‚‰ã€ãã®æ™‚é–“ã‚’ã‚»ãƒ¼ãƒ–ã—ä»®åœæ­¢ã™ã‚‹
				bool hasPausedResume = false;
				if (null != MediaViewModel.CurrentPlayingView && MediaViewModel.CurrentPlayingView.Playing)
				{
					hasPausedResume = true;
					await PausePlayTime(MediaViewModel.CurrentPlayingView);
					Pause2Play(false);
				}

				if (null == this.FFmpeg) // æœªæ¤œå‡ºã®ã‚¢ã‚¤ãƒ†ãƒ ã‚’é¸æŠã—ãŸå ´åˆã«å†ç”Ÿã™ã‚‹
				{
					await ActivatePlayback(data);
					MediaViewModel.CurrentPlayingView = this;
					return;
				}
				else if (FFmpeg.Stoped) // åœæ­¢çŠ¶æ…‹ãªã‚‰ã€å†ç”Ÿè¨­å®š
				{
					// The seek is reset before reopening so a stopped file starts from the
					// beginning.
					MediaControl.UpdateSeek(path, TimeSpan.Zero); // æ˜ åƒãƒ»éŸ³å£°ãƒ»åœæ­¢ã®ã©ã‚Œã‹ã‚‰èµ·å‹•ã—ã¦ã‚‚ã€æœ€åˆã‹ã‚‰èª­ã¿è¾¼ã‚€
					if (!(await MediaOpen(path)).Item1) return;
				}

				if (!hasPausedResume)
				{
					FFmpeg.Play();
					Play2Pause(data);
					MediaViewModel.CurrentPlayingView = this;
				}
			}
			catch (Exception ex) { var errstr = Lang.GetResource("E_Playback"); (Libs.MainWindow as MainWindow)?.MainPage.Message($"{errstr}: {ex.Message}", true); }
		}

		/// <summary>
		/// The event may arrive off the UI thread, so the work is queued to the dispatcher. It
		/// restores the current item's plain Audio or Video icon, hides its output, rewinds its
		/// seek, clears its cached thumbnail, drops the current view and sends -1 to UpdateTimes.
		/// </summary>
		private void Player_MediaEnded(object? sender, EventArgs e)
		{
            DispatcherQueue?.TryEnqueue(() => {
                // ä»–ã®è¦ç´ ãŒå†ç”Ÿã—ã¦ã„ã‚‹å ´åˆã¯å‡¦ç†ã—ãªã„ï¼ˆã‚¯ãƒ­ã‚¹ã‚¢ã‚¯ã‚»ã‚¹é˜²æ­¢ï¼‰
                if (null == MediaViewModel.CurrentPlayingView || null == MediaViewModel.CurrentPlayingView.FFmpeg) return;
                string path = MediaViewModel.CurrentPlayingView.FFmpeg.Path;
                VideoItemView.Pause2Play(true);
                MediaViewModel.CurrentPlayingView.Hide();
                MediaControl.UpdateSeek(path, TimeSpan.Zero); // æ¬¡å›å†ç”Ÿæ™‚ã¯æœ€åˆã‹ã‚‰å†ç”Ÿã™ã‚‹
                MediaControl.SetThumbnail(path, null);
                MediaViewModel.CurrentPlayingView = null;
                (Libs.MainWindow as MainWindow)?.MainPage.UpdateTimes(-1);
            });
		}

		/// <summary>
		/// Forwards only the second value to the main page, and only while some view is current.
		/// </summary>
		private void Player_MediaTimer(double up, double dn)
		{
            DispatcherQueue.TryEnqueue(() => {
                if (null == MediaViewModel.CurrentPlayingView || null == MediaViewModel.CurrentPlayingView.FFmpeg) return;
                (Libs.MainWindow as MainWindow)?.MainPage.UpdateTimes(dn);
            });
		}

		/// <summary>
		/// The frame is captured before Pause, then the position is stored so the next open can
		/// resume there.
		/// </summary>
		public static async Task PausePlayTime(VideoItemView view)
		{
			// Containerã«å–ã‚Šå…¥ã‚ŒãŸï¼šFFmpegControlãƒ»TTT
			if (null == view || null == view.MediaPlayer) return;
			await view.RegThumbnail(view.MediaPlayer);
			view.MediaPlayer.Pause();
			if(null!= view.MediaPlayer.Path)MediaControl.UpdateSeek(view.MediaPlayer.Path, view.MediaPlayer.Position);
		}

		// ã‚¢ã‚¤ãƒ†ãƒ åŸç‚¹ï¼š(ItemViewHelper.cs) ã§ã® Pause2Play ã¯ã€æ‰‹å‹•ã®ã¿ã€ãã®ãŸã‚ã€Playå¤‰åŒ–ã¯ãªã„
		private void Play2Pause(FileSystemItem data)
		{
			// Kind Paused is set while the item plays. Items already Paused are left unchanged.
			if (ItemKind.File == data.Kind ||
				ItemKind.Video == data.Kind || ItemKind.Audio == data.Kind || ItemKind.Played == data.Kind)
			{
				data.Kind = ItemKind.Paused;
				Icon.Glyph = FileSystemItem.IconGlyph(data.Kind);
			}
		}

		// ã‚¢ã‚¤ãƒ†ãƒ åŸç‚¹ï¼š(ItemViewHelper.cs) ã§ã® Pause2Play ã¯ã€æ‰‹å‹•ã®ã¿ã€ãã®ãŸã‚ã€Playå¤‰åŒ–ã¯ãªã„
		public static void Pause2Play(bool end)
		{
			// Acts only on a Paused item. When end is true it returns to its plain Video or Audio
			// kind, otherwise to Played.
			if (null == MediaViewModel.CurrentPlayingView) return;
			if (MediaViewModel.CurrentPlayingView.DataContext is FileSystemItem data)
			{
				ItemKind organic = data.IsVideo ? ItemKind.Video : ItemKind.Audio;
				// Organicãªã‚¢ã‚¤ãƒ†ãƒ ã‚’ä¸€æ™‚åœæ­¢ã‹ã‚‰å¾©å¸°ã™ã‚‹
				if (ItemKind.Paused == data.Kind) {
					data.Kind = end ? organic : ItemKind.Played;
					MediaViewModel.CurrentPlayingView.Glyph = FileSystemItem.IconGlyph(data.Kind);
				}
			}
		}

		// FFMpegControlã¯Containerã«BringIntoView()ã™ã‚‹ï¼ˆã‚¹ãƒ¯ãƒƒãƒ—ãƒã‚§ã‚¤ãƒ³é‡è¤‡ã‚¢ã‚¯ã‚»ã‚¹å¯¾ç­–ï¼‰ãŒã€FFmpegã‚¢ãƒ‰ãƒ¬ã‚¹ã¯ãã®ã¾ã¾
		public async Task ActivatePlayback(FileSystemItem data)
		{
			// The control sits in a Grid inside a Grid inside the old VideoItemView. Removing it
			// first is required because a XAML element can have only one parent.
			if (FFmpegCtrl?.Parent is Grid oldGrid)
			{
				oldGrid.Children.Remove(FFmpegCtrl);

				if (oldGrid.Parent is Grid parentGrid && parentGrid.Parent is VideoItemView oldView)
				{
					if (oldView.DataContext is FileSystemItem oldData)
					{
						ImageSource thumb = MediaControl.GetThumbnail(oldData.Path);
						oldView.SetThumbnail(thumb, oldData);
					}
					// The old view no longer hosts the control, so its Playing turns false.
					oldView.FFmpeg = null;
				}
			}

			(bool, MediaType) rslt = await MediaOpen(data.Path);
			if (rslt.Item1)
			{
				data.SetType(rslt.Item2);
				FFmpegCtrl?.Play();
				Play2Pause(data);
			}

			// The control is added and assigned even when the open failed, so this view still owns
			// it afterwards.
			Container.Children.Add(FFmpegCtrl);
			this.FFmpeg = FFmpegCtrl;
		}

		/// <summary>
		/// Stops the control only if it is the Container's first child, then empties the Container
		/// so another view can take it.
		/// </summary>
		public void DeactivatePlayback()
		{
			if (0 < Container.Children.Count)
			{
				if(Container.Children[0] is FFmpegControl ffmpeg)ffmpeg.Stop();
				Container.Children.Clear();
			}
			FFmpeg = null;
		}
	}
}
