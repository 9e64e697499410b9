/*
 * Checks the HTML parser and the tag builders: parsing into tags, text, attributes and styles,
 * normalizing colours, writing encoded markup with line breaks, and merging adjacent inline tags
 * in a DocumentBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.SilverlightElements.Internal;
using Xunit;

namespace Mindscape.SilverlightElements.Tests
{
    public class HtmlTests
    {
        [Fact]
        public void HtmlParserReadsTagsTextAttributesAndStyles()
        {
            var parsed = HtmlParser.Parse("<p style=\"font-size: 12px\">a &amp; <a href=\"x?a=1&amp;b=2\">b</a></p><ul><li>c</li></ul>");
            Assert.Equal(2, parsed.Count);
            var p = (HtmlParseTag)parsed[0];
            // Tag names come back in upper case and style names in camel case, and entities are
            // decoded in both text and attribute values.
            Assert.Equal("P", p.Tag);
            Assert.Equal("12px", p.Styles["fontSize"]);
            Assert.Equal("a & ", ((HtmlParseText)p.Children[0]).Text);
            var a = (HtmlParseTag)p.Children[1];
            Assert.Equal("A", a.Tag);
            Assert.Equal("x?a=1&b=2", a.Attributes["href"]);
            Assert.Equal("b", ((HtmlParseText)a.Children.Single()).Text);

            // Bare text with no tags is wrapped in a P tag.
            var plain = (HtmlParseTag)HtmlParser.Parse("just text").Single();
            Assert.Equal("P", plain.Tag);
            Assert.Equal("just text", ((HtmlParseText)plain.Children.Single()).Text);
        }

        [Fact]
        public void StyleColoursReachLoadHtmlAsRgbWhateverFormTheHtmlUsed()
        {
            // LoadHtml's ParseColour reads only rgb(r, g, b), the form a browser reports
            var p = (HtmlParseTag)HtmlParser.Parse("<p><span style=\"color: #00f; background-color: blue\">c</span></p>").Single();
            var span = (HtmlParseTag)p.Children.Single();
            Assert.Equal("rgb(0, 0, 255)", span.Styles["color"]);
            // The short hex form and the colour name both give the same rgb string.
            Assert.Equal("rgb(0, 0, 255)", span.Styles["backgroundColor"]);
        }

        [Fact]
        public void TagBuilderWritesEncodedAttributesStylesChildrenAndBreaks()
        {
            var link = new TagBuilder("a").WithAttribute("href", "x?a=1&b=\"<>\"").WithStyle("color", "red");
            link.AppendChild(TagBuilder.LineBreak());
            // The href value is encoded, and a br is followed by a newline, while the img inside
            // the u below gets none.
            Assert.Equal("<a href=\"x?a=1&amp;b=&quot;&lt;&gt;&quot;\" style=\"color: red;\"><br />" + Environment.NewLine + "</a>", link.ToString());
            // An element with no children closes itself.
            Assert.Equal("<p />", new TagBuilder("p").ToString());

            var list = new TagBuilder("ul");
            list.AppendChild(new TagBuilder("li"));
            // The ul writes a newline after its opening tag and after each li.
            Assert.Equal("<ul>" + Environment.NewLine + "<li />" + Environment.NewLine + "</ul>", list.ToString());
            Assert.Equal("<u><img /></u>", TagBuilder.Image().SurroundWith("u").ToString());
        }

        [Fact]
        public void OnlyLikeInlineTagsMerge()
        {
            var document = new DocumentBuilder();
            foreach (var tag in new[] { "strong", "strong", "em", "p", "p" })
            {
                var builder = new TagBuilder(tag);
                builder.AppendChild(TagBuilder.Image());
                document.AppendChild(builder);
            }
            document.AppendChild(TagBuilder.Span().WithStyle("color", "red"));
            document.AppendChild(TagBuilder.Span().WithStyle("color", "blue"));
            // The two strong tags merge into one, while the em, the p elements and the spans stay
            // apart; the spans differ in their colour style.
            document.MergeChildren();
            string nl = Environment.NewLine;
            Assert.Equal("<strong><img /><img /></strong><em><img /></em><p><img /></p>" + nl + "<p><img /></p>" + nl
                + "<span style=\"color: red;\" /><span style=\"color: blue;\" />", document.ToString());
        }
    }
}
