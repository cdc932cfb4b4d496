using Pyramid;
using Xunit;

namespace Pyramid.Tests
{
    public class XmlObjectTests
    {
        [Fact]
        public void LoadMoveAndEdit()
        {
            var x = new XmlObject();
            Assert.True(x.LoadXml("<a><b>1</b><c/></a>"));
            Assert.True(x.MoveToChild("c"));
            x.Text = "2";
            Assert.Contains("<c>2</c>", x.DocumentXml);
        }
    }
}
