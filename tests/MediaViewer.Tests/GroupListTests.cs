/*
 * Checks GroupList's listing modes, its IsAll flag, its title and its member lookup, using files
 * whose write times are set to fixed days. Each test works in its own temporary folder, which
 * Dispose removes. List(mode) both returns the ordered or filtered members and records the mode,
 * which later calls to List() and the IsAll and Mode properties read.
 */
using Xunit;

namespace MediaViewer.Tests
{
    /// <summary>
    /// A group's sorting and filtering, and its member rules.
    /// </summary>
    public class GroupListTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The write time is pinned to day day of one month, so the Time and TimeD orders depend
        /// only on the day passed in.
        /// </summary>
        private FileSystemItem Item(string name, int day)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, new DateTime(2020, 1, day));
            return new FileSystemItem(new FileInfo(path));
        }

        private GroupList Group(params FileSystemItem[] items)
        {
            var group = new GroupList { Name = "g" };
            foreach (var item in items) group.Add(item);
            return group;
        }

        private static string[] Names(IEnumerable<FileSystemItem> list) => list.Select(n => n.Name).ToArray();

        [Fact]
        public void ListsByNameAndByTimeUpAndDown()
        {
            // The days are b=1, a=2 and c=3, so File sorts a, b, c by name, Time sorts b, a, c by
            // write time, and the D modes reverse each order.
            var group = Group(Item("b.mp3", 1), Item("c.jpg", 3), Item("a.mp4", 2));

            Assert.Equal(["a.mp4", "b.mp3", "c.jpg"], Names(group.List(ListMode.File)));
            Assert.Equal(["c.jpg", "b.mp3", "a.mp4"], Names(group.List(ListMode.FileD)));
            Assert.Equal(["b.mp3", "a.mp4", "c.jpg"], Names(group.List(ListMode.Time)));
            Assert.Equal(["c.jpg", "a.mp4", "b.mp3"], Names(group.List(ListMode.TimeD)));
        }

        [Fact]
        public void FiltersKeepOnlyAudioVideoOrImages()
        {
            var group = Group(Item("song.mp3", 1), Item("voice.m4a", 1), Item("clip.mp4", 1), Item("photo.png", 1), Item("notes.txt", 1));

            // m4a counts as audio next to mp3, and notes.txt appears in no filter.
            Assert.Equal(["song.mp3", "voice.m4a"], Names(group.List(ListMode.Audio)));
            Assert.Equal(["clip.mp4"], Names(group.List(ListMode.Video)));
            Assert.Equal(["photo.png"], Names(group.List(ListMode.Image)));
            // Count still gives all five members, so a filter only narrows what List returns.
            Assert.Equal(5, group.Count);
        }

        [Fact]
        public void AutoKeepsTheLastMode()
        {
            var group = Group(Item("b.mp3", 1), Item("a.mp3", 2), Item("c.jpg", 3));
            group.List(ListMode.Audio);

            // The Audio filter returns its members in name order; Auto and a call with no mode
            // reuse it, and Mode stays Audio instead of becoming Auto.
            Assert.Equal(["a.mp3", "b.mp3"], Names(group.List(ListMode.Auto)));
            Assert.Equal(["a.mp3", "b.mp3"], Names(group.List()));
            Assert.Equal(ListMode.Audio, group.Mode);
        }

        [Fact]
        public void FolderTabRawListCountsAsAllAndFiltersDoNot()
        {
            var group = Group(Item("a.mp3", 1));

            // IsAll is true after Raw or a sort mode such as TimeD, and false while a filter is
            // active.
            group.List(ListMode.Raw);
            Assert.True(group.IsAll);
            group.List(ListMode.Video);
            Assert.False(group.IsAll);
            group.List(ListMode.TimeD);
            Assert.True(group.IsAll);
        }

        [Fact]
        public void TitleDropsTheLongPathPrefixAndShowsTheCount()
        {
            // The long-path prefix is cut from the name, and the count passed in is shown in
            // spaced brackets.
            Assert.Equal(@"File binder : D:\Music ( 12 )", new GroupList { Name = @"\\?\D:\Music" }.Title(12));
            Assert.Equal("File binder : Songs ( 0 )", new GroupList { Name = "Songs" }.Title(0));
        }

        [Fact]
        public void SearchReturnsTheStoredMemberIgnoringCase()
        {
            // The files are never created, because Search matches paths only, ignoring case.
            var stored = new FileSystemItem(new FileInfo(Path.Combine(_dir, "Song.MP3")));
            var group = Group(stored);

            // Assert.Same requires the stored instance itself, not an equal copy.
            Assert.Same(stored, group.Search(new FileSystemItem(new FileInfo(Path.Combine(_dir, "song.mp3")))));
            Assert.Null(group.Search(new FileSystemItem(new FileInfo(Path.Combine(_dir, "other.mp3")))));

            group.Del(stored);
            Assert.True(group.IsEmpty);
        }
    }
}
