/*
 * Holds the items of one binder and serves them in a chosen mode. List stores a mode unless Auto
 * is passed, then returns one of three things: the live list, a sorted list that replaces it, or a
 * filtered copy sorted by name. Add, Del and Search work on whatever list is current, so the order
 * they see follows the last sort. Title formats Name and a count for display.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace MediaViewer
{
    public class GroupList
    {
        public bool IsEmpty => _list.Count == 0;
        /// <summary>
        /// Raw is excluded even though it also returns every item.
        /// </summary>
        public bool IsAll => ListMode.All == _mode || ListMode.File == _mode || ListMode.FileD == _mode || ListMode.Time == _mode || ListMode.TimeD == _mode;
        public int Count => _list.Count;
        public void Add(FileSystemItem f) { _list.Add(f); }
        public void Del(FileSystemItem f) { _list.Remove(f); }
        public ListMode Mode => _mode;

        ListMode _mode;

        public ObservableCollection<FileSystemItem> List(ListMode mode = ListMode.Auto)
        {
            // Auto reuses the last stored mode.
            if (ListMode.Auto != mode) _mode = mode;
            return _mode switch
            {
                ListMode.Raw => _list,
                ListMode.File => FileSort,
                ListMode.FileD => FileDescend,
                ListMode.Time => TimeSort,
                ListMode.TimeD => TimeDescend,
                ListMode.Audio => AudioSelect,
                ListMode.Video => VideoSelect,
                ListMode.Image => ImageSelect,
                _ => _list
            };
        }

        public FileSystemItem? Search(FileSystemItem target)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                // Returns the stored instance that matches by Equals, not the target itself.
                if (_list[i].Equals(target)) return _list[i];
            }
            return null;
        }

        /// <summary>
        /// Each sort reassigns _list, so a collection returned earlier stops receiving Add and Del.
        /// </summary>
        private ObservableCollection<FileSystemItem> FileSort => _list = new(_list.OrderBy(n => n.Name));
        private ObservableCollection<FileSystemItem> FileDescend => _list = new(_list.OrderByDescending(n => n.Name));
        private ObservableCollection<FileSystemItem> TimeSort => _list = new(_list.OrderBy(n => n.Update));
        private ObservableCollection<FileSystemItem> TimeDescend => _list = new(_list.OrderByDescending(n => n.Update));
        /// <summary>
        /// Filters return a copy and leave _list whole; later Add or Del do not reach a filtered
        /// list already returned.
        /// </summary>
        private ObservableCollection<FileSystemItem> AudioSelect => new(_list.Where(n => n.IsAudio).OrderBy(n => n.Name));
        private ObservableCollection<FileSystemItem> VideoSelect => new(_list.Where(n => n.IsVideo).OrderBy(n => n.Name));
        private ObservableCollection<FileSystemItem> ImageSelect => new(_list.Where(n => n.IsImage).OrderBy(n => n.Name));
        public string Title(int count)
        {
            // The long-path prefix is dropped, so "\\?\D:\Media" shows as "D:\Media".
            string n = Name.StartsWith(@"\\?\") ? Name.Substring(@"\\?\".Length) : Name;
            // The format "#,0" turns 1234 into "1,234" with the current culture's group separator.
            return $"File binder : {n} ( {count:#,0} )";
        }
        public string Name { get; set; } = string.Empty;
        ObservableCollection<FileSystemItem> _list = [];
    }
}
