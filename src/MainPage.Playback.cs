using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;

namespace MediaViewer
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Pauses the playing tile and keeps its position, as the play button does; the selection and the player stay.
        /// </summary>
        private async Task ResetFlag(bool end)
        {
            await VideoItemView.PausePlayTime(MediaViewModel.CurrentPlayingView);
            VideoItemView.Pause2Play(end);
        }
    }
}
