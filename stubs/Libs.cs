// Stand-in for WinUILibrary's Libs, AssemblyData, Lang and IconHelper (the maker's library): only what the app calls.
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel;
using Windows.Storage;

namespace WinUILibrary
{
    public static class Libs
    {
        /// <summary>
        /// The window the program registered as its main window.
        /// </summary>
        public static Window? MainWindow { get; private set; }

        public static void SetWindow(Window window) { MainWindow = window; }

        public static bool GetModulePath(out string path)
        {
            path = Environment.ProcessPath ?? string.Empty;
            return 0 < path.Length;
        }

        /// <summary>
        /// The switches ("/..." words) of the command line, and of a protocol activation argument that
        /// holds url (Windows hands it on as "----ms-protocol:" + url); whatever else it holds comes back in rest.
        /// </summary>
        public static IEnumerable<string> ArgumentSplit(string[] args, string url, out string rest)
        {
            var switches = new List<string>();
            var others = new List<string>();
            foreach (var arg in args.Skip(1))
            {
                var at = arg.IndexOf(url, StringComparison.OrdinalIgnoreCase);
                var words = 0 <= at
                    ? Uri.UnescapeDataString(arg[(at + url.Length)..]).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    : [arg];
                foreach (var word in words)
                {
                    (word.StartsWith('/') ? switches : others).Add(word);
                }
            }
            rest = string.Join(' ', others);
            return switches;
        }

        /// <summary>
        /// True when exePath runs from the installed package of that name; localFolder is then the
        /// package's local data folder, else empty.
        /// </summary>
        public static bool GetStoreLocal(string exePath, string packageName, out string localFolder)
        {
            localFolder = string.Empty;
            try
            {
                var package = Package.Current;
                if (package.Id.Name != packageName ||
                    !exePath.StartsWith(package.InstalledPath, StringComparison.OrdinalIgnoreCase)) return false;
                localFolder = ApplicationData.Current.LocalFolder.Path;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the package of that name is installed for this user (its data folder is named after
        /// the family, name_publisherId); localFolder is then its local data folder.
        /// </summary>
        public static bool ExistsStoreLocal(string packageName, ref string localFolder)
        {
            var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            var folder = Directory.Exists(packages) ? Directory.EnumerateDirectories(packages, packageName + "_*").FirstOrDefault() : null;
            if (folder == null) return false;
            localFolder = Path.Combine(folder, "LocalState");
            return true;
        }
    }

    public static class AssemblyData
    {
        /// <summary>
        /// The data folder: baseFolder when given, else LocalApplicationData\company\product of the assembly.
        /// </summary>
        public static string GetFilePath(Assembly assembly, string baseFolder)
        {
            if (!string.IsNullOrEmpty(baseFolder)) return baseFolder;
            var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company, assembly.GetName().Name ?? "App");
        }
    }

    public static class Lang
    {
        private static ResourceManager? _manager;

        /// <summary>
        /// The language the strings are read in, such as "en-US"; empty for the system's.
        /// </summary>
        public static string Code { get; set; } = string.Empty;

        /// <summary>
        /// The string of the app's Resources.resw under key ("Name" or "Name/Property"); the key itself when there is none.
        /// </summary>
        public static string GetResource(string key)
        {
            try
            {
                _manager ??= new ResourceManager();
                var context = _manager.CreateResourceContext();
                if (!string.IsNullOrEmpty(Code)) context.QualifierValues["Language"] = Code;
                return _manager.MainResourceMap.GetSubtree("Resources").TryGetValue(key, context)?.ValueAsString ?? key;
            }
            catch (Exception)
            {
                return key;
            }
        }
    }

    /// <summary>
    /// Segoe Fluent Icons glyphs of the tiles.
    /// </summary>
    public static class IconHelper
    {
        public const string CloudGlyph = "\uE753";
        public const string FolderGlyph = "\uE8B7";
        public const string FileGlyph = "\uE8A5";
        public const string AudioGlyph = "\uE8D6";
        public const string VideoGlyph = "\uE714";
        public const string PlayedGlyph = "\uE768";
        public const string PausedGlyph = "\uE769";
    }
}
