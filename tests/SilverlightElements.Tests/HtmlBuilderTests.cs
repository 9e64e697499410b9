/*
 * Checks that a paragraph's text child is HTML-encoded and that its style is written as "name:
 * value;" inside the style attribute.
 */
using Mindscape.SilverlightElements.Internal;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class HtmlBuilderTests
    {
        [Fact]
        public void TextIsHtmlEncodedInTheExport()
        {
            TagBuilder paragraph = new TagBuilder("p").WithStyle("text-align", "center");
            paragraph.AppendChild(new TextBuilder("if a < b && \"c\" > d"));
            Assert.Equal("<p style=\"text-align: center;\">if a &lt; b &amp;&amp; &quot;c&quot; &gt; d</p>", paragraph.ToString());
        }
    }
}
