using System.Linq;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class HtmlTests
    {
        [Fact]
        public void HtmlParserReadsTagsTextAttributesAndStyles()
        {
            var parsed = HtmlParser.Parse("<p style=\"font-size: 12px; background-color:red\">a &amp; <a href=\"x?a=1&amp;b=2\">b</a></p><ul><li>c</li></ul>");
            Assert.Equal(2, parsed.Count);
            var p = (HtmlParseTag)parsed[0];
            Assert.Equal("P", p.Tag);
            Assert.Equal("12px", p.Styles["fontSize"]);
            Assert.Equal("red", p.Styles["backgroundColor"]);
            Assert.Equal("a & ", ((HtmlParseText)p.Children[0]).Text);
            var a = (HtmlParseTag)p.Children[1];
            Assert.Equal("A", a.Tag);
            Assert.Equal("x?a=1&b=2", a.Attributes["href"]);
            Assert.Equal("b", ((HtmlParseText)a.Children.Single()).Text);
            Assert.Equal("LI", ((HtmlParseTag)((HtmlParseTag)parsed[1]).Children.Single()).Tag);

            var plain = (HtmlParseTag)HtmlParser.Parse("just text").Single();
            Assert.Equal("P", plain.Tag);
            Assert.Equal("just text", ((HtmlParseText)plain.Children.Single()).Text);
        }
    }
}
