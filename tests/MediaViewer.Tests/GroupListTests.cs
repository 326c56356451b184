using MediaViewer;
using Xunit;

namespace MediaViewer.Tests
{
    public class GroupListTests
    {
        [Fact]
        public void Smoke()
        {
            var g = new GroupList { Name = "x" };
            Assert.True(g.IsEmpty);
        }
    }
}
