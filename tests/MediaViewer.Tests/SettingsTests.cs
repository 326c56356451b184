/*
 * Checks that Settings survives a save and a load through a Settings.json file in a temporary
 * folder, which is set as App.WorkFolder. Settings.Default, GRPList and TABList are static and
 * shared by every test, so the constructor calls LoadSetting on the fresh, empty folder first. The
 * last test shows that such a load gives the default values and empty lists. xUnit does not run
 * tests of one class in parallel, which this shared state relies on.
 */
using MediaViewer.Properties;
using Xunit;

namespace MediaViewer.Tests
{
    /// <summary>
    /// The settings kept between runs.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public SettingsTests()
        {
            // WorkFolder is a static property set through reflection; it has to be set before
            // LoadSetting, so that reading and writing use the temporary folder.
            typeof(App).GetProperty(nameof(App.WorkFolder))!.SetValue(null, _dir);
            Settings.Default.LoadSetting();
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private string NewFile(string name)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, name);
            return path;
        }

        private static GroupList AddGroup(string name, params string[] paths)
        {
            Settings.Default.AddNewGRP(name);
            // AddNewGRP returns nothing used here, so the new group is looked up by its name in
            // GRPList.
            var group = Settings.GRPList.Find(n => n.Name == name)!;
            foreach (var path in paths) group.Add(new FileSystemItem(new FileInfo(path)));
            return group;
        }

        [Fact]
        public void SavedSettingsLoadAgainWithGroupsAndTabs()
        {
            var song = NewFile("song.mp3");
            AddGroup("Music", song);
            AddGroup("Empty");
            // An empty name is kept as a tab through a save and a load, next to the name of a real
            // group.
            Settings.TABList.AddRange(["", "Music"]);
            Settings.Default.Theme = 0;
            Settings.Default.ZoomSize = 320;
            Settings.Default.SplitOpen = false;
            Settings.Default.GRPName = "Music";
            Settings.Default.FolderName = _dir;
            Settings.Default.Window = "1,2,3,4,1";

            Settings.Default.SaveSetting();
            // After the save, Theme is changed and both lists are cleared, so the asserts can only
            // pass if the values come back from the file.
            Settings.Default.Theme = 1;
            Settings.GRPList.Clear();
            Settings.TABList.Clear();
            Settings.Default.LoadSetting();

            var loaded = Settings.Default;
            Assert.Equal((0, 320, false, "Music", _dir, "1,2,3,4,1"),
                (loaded.Theme, loaded.ZoomSize, loaded.SplitOpen, loaded.GRPName, loaded.FolderName, loaded.Window));
            Assert.Equal(["Music", "Empty"], Settings.GRPList.Select(n => n.Name));
            // Raw returns the member with the full path it was added with.
            Assert.Equal([song], Settings.GRPList[0].List(ListMode.Raw).Select(n => n.Path));
            Assert.Equal(["", "Music"], Settings.TABList);
        }

        [Fact]
        public void LoadDropsMembersWhoseFileIsGoneAndTabsOfMissingGroups()
        {
            var kept = NewFile("kept.mp4");
            var gone = NewFile("gone.mp4");
            AddGroup("Video", kept, gone);
            Settings.TABList.AddRange(["Video", "", "Deleted"]);
            Settings.Default.SaveSetting();

            // The file is deleted only after saving, so the saved group still names it and the
            // load has to drop it.
            File.Delete(gone);
            Settings.Default.LoadSetting();

            Assert.Equal([kept], Settings.GRPList.Single().List(ListMode.Raw).Select(n => n.Path));
            // Deleted names no group and is dropped, while the remaining tabs keep their order.
            Assert.Equal(["Video", ""], Settings.TABList);
        }

        [Fact]
        public void AddNewGRPAddsAGroupThatGRPListFinds()
        {
            Settings.Default.AddNewGRP("Photos");

            var group = Settings.GRPList.Find(n => n.Name == "Photos");
            Assert.NotNull(group);
            Assert.True(group.IsEmpty);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{ \"Values\": { \"Theme\": 0,")]
        public void AMissingOrBrokenFileGivesTheDefaults(string? content)
        {
            // The state is filled in first, to show that a load without a usable file replaces it
            // rather than keeping it.
            AddGroup("Old", NewFile("old.jpg"));
            Settings.TABList.Add("Old");
            Settings.Default.Theme = 0;
            // The second case is JSON cut off partway through, which has to be treated like a
            // missing file.
            if (content != null) File.WriteAllText(Path.Combine(_dir, "Settings.json"), content);

            Settings.Default.LoadSetting();

            // The defaults are Theme 2, ZoomSize 160, SplitOpen true and an empty GRPName.
            Assert.Equal((2, 160, true, ""), (Settings.Default.Theme, Settings.Default.ZoomSize, Settings.Default.SplitOpen, Settings.Default.GRPName));
            Assert.Empty(Settings.GRPList);
            Assert.Empty(Settings.TABList);
        }
    }
}
