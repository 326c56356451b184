using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace MediaViewer
{
    /// <summary>
    /// The bar between the tree and the files; it shows the cursor it is given.
    /// </summary>
    public sealed class SplitterBar : Grid
    {
        public InputCursor Cursor
        {
            get => ProtectedCursor;
            set => ProtectedCursor = value;
        }
    }
}
