using Microsoft.UI.Xaml.Controls;
namespace MediaViewer
{
    public sealed partial class MainPage : Page
    {
    }
}
