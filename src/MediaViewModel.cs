/*
 * Holds the one video tile that owns the player, so that DeactivatePlayback can stop it and
 * IsCurrentPath and ToClipboard are answered by that tile.
 */
using System;
using System.Threading.Tasks;

namespace MediaViewer
{
    /// <summary>
    /// The tile that holds the shared player.
    /// </summary>
    public static class MediaViewModel
    {
        public static VideoItemView? CurrentPlayingView { get; set; }

        public static void DeactivatePlayback()
        {
            CurrentPlayingView?.DeactivatePlayback();
            CurrentPlayingView = null;
        }

        public static bool IsCurrentPath(string path)
        {
            // Compares paths without regard to case. With no tile or no player, only a null path
            // matches.
            return string.Equals(CurrentPlayingView?.MediaPlayer?.Path, path, StringComparison.OrdinalIgnoreCase);
        }

        public static async Task<bool> ToClipboard()
        {
            return CurrentPlayingView != null && await CurrentPlayingView.ToClipboard();
        }
    }
}
