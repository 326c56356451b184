/*
 * Exercises FileSystemItem on files in a temporary folder: how a file name maps to a MediaType,
 * that a folder never counts as media, that a type set with SetType overrides the extension and
 * carries into a copy, and how the tooltip text is laid out. xUnit builds a new instance of the
 * class for each test, so each test gets its own empty folder, and Dispose deletes it recursively.
 */
using Xunit;

namespace MediaViewer.Tests
{
    /// <summary>
    /// The media-type rules that pick a tile, and the tooltip facts of a file.
    /// </summary>
    public class FileSystemItemTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Theory]
        [InlineData("a.JPG", MediaType.Image)]
        [InlineData("a.flac", MediaType.Audio)]
        [InlineData("a.m2ts", MediaType.Video)]
        [InlineData("a.m4a", MediaType.Audio)]
        [InlineData("a.ogg", MediaType.Audio)]
        [InlineData("a.mp4", MediaType.Video)]
        [InlineData("a.txt", MediaType.Unknown)]
        public void DetermineMediaTypeByExtension(string name, MediaType expected)
        {
            // None of these files exist, so the type has to come from the name alone, and the
            // upper-case "JPG" must still match.
            Assert.Equal(expected, FileSystemItem.DetermineMediaType(Path.Combine(_dir, name)));
        }

        [Fact]
        public void FoldersNeverMatchAMediaType()
        {
            // The folder is named like a video on purpose, to show that a directory is never
            // treated as one.
            var folder = new FileSystemItem(Directory.CreateDirectory(Path.Combine(_dir, "album.mp4")));

            Assert.False(folder.IsVideo);
            Assert.True(folder.IsOther);
        }

        [Fact]
        public void ATypeSetByPlaybackKeepsTheFileAudio()
        {
            var path = Path.Combine(_dir, "talk.mp4");
            File.WriteAllText(path, "");
            var item = new FileSystemItem(new FileInfo(path));
            // The empty .mp4 would count as video by its extension; setting Sound has to win over
            // that.
            item.SetType(MediaType.Sound);

            Assert.True(item.IsAudio);
            Assert.False(item.IsVideo);
            Assert.False(item.IsOther);
            // The copy constructor must carry the type that was set, not go back to the extension.
            Assert.True(new FileSystemItem(item).IsAudio);
        }

        [Fact]
        public async Task TipOfAPlainFileGivesSizeDatesAndAttributes()
        {
            var path = Path.Combine(_dir, "notes.txt");
            // 1536 bytes is 1.5 × 1024, so the size line expects 1024-byte kilobytes written with
            // two decimals.
            File.WriteAllBytes(path, new byte[1536]);
            var info = new FileInfo(path);

            var tip = await new FileSystemItem(info).GetTipInfo();

            var lines = tip.Split('\n');
            Assert.Equal("Size: 1.50 KB", lines[0]);
            // The dates are read back from the same FileInfo, so the expected text follows its
            // default formatting and not the clock.
            Assert.Equal($"Created: {info.CreationTime}", lines[1]);
            Assert.Equal($"Updated: {info.LastWriteTime}", lines[2]);
            // The attribute text depends on the system, so only its prefix is checked.
            Assert.StartsWith("Attribute: ", lines[3]);
            Assert.Equal(4, lines.Length);
        }
    }
}
