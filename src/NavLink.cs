/*
 * Navigation link view model; only changes to Tips raise a notification through SetProperty.
 */
using WinUILibrary;
using MediaViewer.Properties;

namespace MediaViewer
{
    public class NavLink : ViewModelBase
    {
        string _tips;
        public string Tips
        {
            get => _tips;
            set => SetProperty(ref _tips, value);
        }
        public string? Glyph { get; set; }
    }
}
