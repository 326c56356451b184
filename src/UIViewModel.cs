using MediaViewer.Properties;

namespace MediaViewer
{
    /// <summary>
    /// What the page binds to: the folder shown, the title and the tile size.
    /// </summary>
    public class UIViewModel : ViewModelBase
    {
        private string? _currentPath;
        public string? CurrentPath
        {
            get => _currentPath;
            set => SetProperty(ref _currentPath, value);
        }

        private string _titleDisp = App.Title;
        public string TitleDisp
        {
            get => _titleDisp;
            set => SetProperty(ref _titleDisp, value);
        }

        public TileSize Media { get; } = new();
    }

    /// <summary>
    /// The size of a tile; the height follows the width at 3:4.
    /// </summary>
    public class TileSize : ViewModelBase
    {
        private double _width;
        public double Width
        {
            get => _width;
            set => SetProperty(ref _width, value, ignore: false, nameof(Height));
        }
        public double Height => _width * 3 / 4;
    }
}
