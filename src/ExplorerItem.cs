/*
 * A bindable explorer entry with a name, a path and an icon glyph, each setter raising change
 * notification through SetProperty; the icon starts as the folder glyph.
 */
using WinUILibrary;
using MediaViewer.Properties;

namespace MediaViewer
{
    public class ExplorerItem : ViewModelBase
    {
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
            set => SetProperty(ref _path, value);
        }

        private string _icon = IconHelper.FolderGlyph;
        public string Icon
        {
            get => _icon;
            set => SetProperty(ref _icon, value);
        }

        public string? Tips
        {
            get
            {
                // Only an entry still showing the folder glyph gets a tooltip, which is its name;
                // any other icon yields null.
                if (IconHelper.FolderGlyph == _icon) { return Name; }
                return null;
            }
        }
    }
}
