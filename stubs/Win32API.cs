// Stand-in for WinUILibrary.Win32API (the maker's library): the Win32 calls the window and the page use.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace WinUILibrary
{
    public static partial class Win32API
    {
        public delegate IntPtr SUBCLASSPROC(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);

        public const uint WM_GETMINMAXINFO = 0x0024;
        public const uint WM_SYSCOMMAND = 0x0112;
        public const uint WM_NCRBUTTONUP = 0x00A5;
        public const int SC_SIZE = 0xF000;
        public const int SC_MOVE = 0xF010;
        public const int SC_MOUSEMENU = 0xF090;
        public const int SC_KEYMENU = 0xF100;
        private const int SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWMAXIMIZED = 3;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x; public int y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
            public readonly int Width => right - left;
            public readonly int Height => bottom - top;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            public int length, flags, showCmd;
            public POINT ptMinPosition, ptMaxPosition;
            public RECT rcNormalPosition;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb, lpFile;
            public string? lpParameters, lpDirectory;
            public int nShow;
            public IntPtr hInstApp, lpIDList;
            public string? lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon, hProcess;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WIN32_FILE_ATTRIBUTE_DATA
        {
            public uint dwFileAttributes;
            public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow;
        }

        [DllImport("comctl32.dll")]
        public static extern bool SetWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass, nuint dwRefData = 0);

        [DllImport("comctl32.dll")]
        public static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ShellExecuteExW")]
        private static extern bool ShellExecuteExNative(ref SHELLEXECUTEINFO info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributesExW", SetLastError = true)]
        private static extern bool GetFileAttributesEx(string path, int level, out WIN32_FILE_ATTRIBUTE_DATA data);

        /// <summary>
        /// Calls show and returns true for the messages that would open the system menu (Alt+Space, the icon, a right-click on the caption).
        /// </summary>
        public static bool SystemMenu(Action show, uint uMsg, IntPtr wParam)
        {
            int command = (int)wParam & 0xFFF0;
            if ((WM_SYSCOMMAND == uMsg && (SC_KEYMENU == command || SC_MOUSEMENU == command)) || WM_NCRBUTTONUP == uMsg)
            {
                show();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The window's normal rectangle and state as "left,top,right,bottom,showCmd".
        /// </summary>
        public static string GetWindowPosition(Window window)
        {
            var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            if (!GetWindowPlacement(WindowNative.GetWindowHandle(window), ref placement)) return string.Empty;
            var r = placement.rcNormalPosition;
            return $"{r.left},{r.top},{r.right},{r.bottom},{placement.showCmd}";
        }

        /// <summary>
        /// Applies a placement from GetWindowPosition; false when it is malformed or lies on no monitor.
        /// </summary>
        public static bool SetWindowPosition(string position, Window window, bool allowMaximized, bool show)
        {
            var parts = (position ?? string.Empty).Split(',');
            if (parts.Length != 5 || !parts.All(p => int.TryParse(p, out _))) return false;
            var v = parts.Select(int.Parse).ToArray();
            var rect = new RECT { left = v[0], top = v[1], right = v[2], bottom = v[3] };
            if (rect.Width <= 0 || rect.Height <= 0 || IntPtr.Zero == MonitorFromRect(ref rect, 0)) return false;
            var placement = new WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<WINDOWPLACEMENT>(),
                showCmd = allowMaximized && SW_SHOWMAXIMIZED == v[4] ? SW_SHOWMAXIMIZED : show ? SW_SHOWNORMAL : SW_HIDE,
                rcNormalPosition = rect,
            };
            return SetWindowPlacement(WindowNative.GetWindowHandle(window), ref placement);
        }

        /// <summary>
        /// Sizes the window to width x height logical pixels in the middle of its monitor's work area.
        /// </summary>
        public static void CenterScreen(Window window, int width, int height)
        {
            float scale = GetDpiForWindow(WindowNative.GetWindowHandle(window)) / 96f;
            int w = (int)(width * scale), h = (int)(height * scale);
            var work = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
            window.AppWindow.MoveAndResize(new RectInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h));
        }

        /// <summary>
        /// Runs a shell verb, such as "properties", on a file.
        /// </summary>
        public static bool ShellExecuteEx(string path, string verb)
        {
            const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                fMask = SEE_MASK_INVOKEIDLIST,
                lpVerb = verb,
                lpFile = path,
                nShow = SW_SHOWNORMAL,
            };
            return ShellExecuteExNative(ref info);
        }

        /// <summary>
        /// The monitor nearest the window, or null without a window.
        /// </summary>
        public static MONITORINFO? GetMonitorInfo(Window? window)
        {
            if (window is null) return null;
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            IntPtr monitor = MonitorFromWindow(WindowNative.GetWindowHandle(window), 2);
            return GetMonitorInfo(monitor, ref info) ? info : null;
        }

        /// <summary>
        /// The file's size from its directory entry, without opening it; throws when it can't be read.
        /// </summary>
        public static long GetFileSizeFast(string path)
        {
            if (!GetFileAttributesEx(path, 0, out var data)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow;
        }
    }
}
