// Stand-in for WinUILibrary.MD3.ExplorerStringComparer (the maker's library).
using System.Runtime.InteropServices;

namespace WinUILibrary.MD3
{
    /// <summary>
    /// Orders names as Explorer does: digits by their value, letters without regard to case.
    /// </summary>
    public partial class ExplorerStringComparer : IComparer<string>
    {
        [LibraryImport("shlwapi.dll", StringMarshalling = StringMarshalling.Utf16)]
        private static partial int StrCmpLogicalW(string x, string y);

        public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
    }
}
