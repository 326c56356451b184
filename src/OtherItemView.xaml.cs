/*
 * Shows a file-kind glyph for the FileSystemItem bound to this control, with ItemViewHelper
 * handling later changes of the bound item.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using System.IO;

namespace MediaViewer
{
    public sealed partial class OtherItemView : UserControl
    {
        readonly ItemViewHelper _helper;

        public OtherItemView()
        {
            InitializeComponent();
            _helper = new ItemViewHelper(this, Icon);
            // Applies the helper's kind and glyph rule when the control loads, so the icon matches
            // the item already bound at that point and not only an item set later.
            Loaded += (s, e) =>
            {
                if (DataContext is FileSystemItem fsi)
                {
                    fsi.Kind = fsi.IsCloud ? ItemKind.Cloud : fsi.IsFolder ? ItemKind.Folder : ItemKind.File;
                    Icon.Glyph = FileSystemItem.IconGlyph(fsi.Kind);
                }
            };
        }
    }
}
