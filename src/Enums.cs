using System;

namespace MediaViewer
{
    /// <summary>
    /// Installed companion apps, one bit each; the launcher's names are aliases of those bits and the menu masks cover both kinds.
    /// </summary>
    [Flags]
    public enum AppsType
    {
        Unknown = 0,
        StoreMView_UI3 = 1 << 0,
        StoreImageTouch = 1 << 1,
        StoreJIGPuzzle = 1 << 2,
        Store3DPlayer = 1 << 3,
        ImageTouch = 1 << 4,
        JIGPuzzle = 1 << 5,
        _3DPlayer = 1 << 6,
        MView_WPF = 1 << 7,
        MView_VLC = 1 << 8,
        Searchable = 1 << 9,

        Viewer2nd = StoreMView_UI3,
        ImageTouchWindow = ImageTouch,
        JigsawPuzzle = StoreJIGPuzzle,
        JigsawPuzzleWindow = JIGPuzzle,
        _3DViewer = Store3DPlayer,
        _3DViewerWindow = _3DPlayer,
        Video = MView_WPF,
        Music = MView_VLC,

        ImageTouch_EXE = StoreImageTouch | ImageTouch,
        Type2D = StoreJIGPuzzle | JIGPuzzle,
        Type3D = Store3DPlayer | _3DPlayer,
    }

    public enum ItemKind { File, Folder, Cloud, Audio, Video, Played, Paused }

    /// <summary>
    /// Sound and Movie are the player's names for Audio and Video.
    /// </summary>
    public enum MediaType
    {
        Unknown,
        Image,
        Audio,
        Video,
        Sound = Audio,
        Movie = Video,
    }

    /// <summary>
    /// How a group lists its members; Auto keeps the last mode, and a folder tab's Raw list counts as All.
    /// </summary>
    public enum ListMode
    {
        Raw,
        Auto,
        File,
        FileD,
        Time,
        TimeD,
        Audio,
        Video,
        Image,
        All = Raw,
    }
}
