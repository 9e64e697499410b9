/*
 * Converts the editor's content model into an HtmlBuilder tree. Encode(RichTextEditor) walks the
 * top-level items and hands paragraphs and lists to their own overloads, which call down to
 * GenerateHtml on each block's text lines. CreateRunHtml turns each non-empty run into text,
 * wrapped as needed in em, strong, u, a and a styled span. Each level encodes at most its first
 * three items, lines or list items and returns false when more existed, and the top level then
 * calls RichTextEditor.AlertLicenceExceeded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;

namespace Mindscape.SilverlightElements.Internal
{
    public static class RichTextHtmlEncoder
    {
        public static string Encode(IListStyleType type)
        {
            // A type not matched below, including null, gives "none"; the checks are is tests, so
            // a subclass maps as its base type does.
            string listStyleType = "none";
            if(type is DiscType)
            {
                listStyleType = "disc";
            }
            else if(type is SquareType)
            {
                listStyleType = "square";
            }
            else if(type is RoundType)
            {
                listStyleType = "circle";
            }
            else if(type is DecimalListStyleType)
            {
                listStyleType = "decimal";
            }
            else if(type is LeadingZeroListStyleType)
            {
                listStyleType = "decimal-leading-zero";
            }
            else if(type is AlphaListStyleType)
            {
                listStyleType = (((AlphaListStyleType)type).IsUpper)
                                    ? "upper-alpha"
                                    : "lower-alpha";
            }
            else if(type is RomanListStyleType)
            {
                listStyleType = (((RomanListStyleType)type).IsUpper)
                                    ? "upper-roman"
                                    : "lower-roman";
            }

            return listStyleType;
        }

        public static void Encode(RichTextEditor multiEditor, ContainerHtmlBuilder parent)
        {
            // Stays true only if there are at most three items and every encoded paragraph or list
            // also kept within its own limit of three.
            bool withinLicenceLimits = multiEditor.Items.Count <= 3;

            // Items past the third are not encoded; an item that is neither a ParagraphEditor nor
            // a RichTextListEditor adds nothing.
            foreach (var item in multiEditor.Items.Take(3))
            {
                ParagraphEditor paragraph = item as ParagraphEditor;
                if (paragraph != null)
                {
                    withinLicenceLimits &= Encode(paragraph, parent);
                    continue;
                }

                RichTextListEditor list = item as RichTextListEditor;
                if (list != null)
                {
                    withinLicenceLimits &= Encode(list, parent);
                    continue;
                }
            }

            // The alert is raised once, after all encoded items have been appended to parent.
            if(!withinLicenceLimits)
            {
                RichTextEditor.AlertLicenceExceeded(true);
            }
        }

        public static bool Encode(ParagraphEditor paragraph, ContainerHtmlBuilder parent)
        {
            var developmentParent = parent;

            // Only a Paragraph-type block gets its own p tag carrying its alignment; any other
            // paragraph type writes its runs straight into parent.
            if (paragraph.ParagraphType == ParagraphType.Paragraph)
            {
                TagBuilder block = new TagBuilder("p");
                EncodeAlignment(paragraph.TextAlignment, block);
                
                parent.AppendChild(block);
                developmentParent = block;
            }
            return GenerateHtmlInto(paragraph, developmentParent);
        }

        static bool GenerateHtmlInto(ParagraphEditor paragraph, ContainerHtmlBuilder parent)
        {
            return GenerateHtml(paragraph.TextEditor, parent);
        }

        private static void EncodeAlignment(HorizontalAlignment alignment, TagBuilder builder)
        {
            // Left and Stretch add no text-align style.
            switch (alignment)
            {
                case HorizontalAlignment.Center:
                    builder.SetStyle("text-align", "center");
                    break;
                case HorizontalAlignment.Right:
                    builder.SetStyle("text-align", "right");
                    break;
            }
        }

        public static bool Encode(RichTextListEditor list, ContainerHtmlBuilder parent)
        {
            TagBuilder listBuilder = new TagBuilder(GetListTag(list));
            // The keyword from Encode(IListStyleType) goes onto the ol or ul as an inline style.
            listBuilder.SetStyle("list-style-type", Encode(list.ListStyleType));

            EncodeAlignment(list.TextAlignment, listBuilder);

            // Each of the first three items becomes an li holding that item's encoded text.
            foreach (RichTextListItemEditor editor in list.Items.Take(3))
            {
                TagBuilder item = new TagBuilder("li");
                Encode(editor.TextEditor, item);

                listBuilder.AppendChild(item);
            }

            parent.AppendChild(listBuilder);
            // Example: a list of five items writes three li tags and returns false.
            return list.Items.Count <= 3;
        }

        public static string GetListTag(RichTextListEditor list)
        {
            // Only ListType.Ordered gives ol; every other list type becomes ul.
            switch (list.ListType)
            {
                case ListType.Ordered:
                    return "ol";
                default:
                    return "ul";
            }
        }

        public static bool GenerateHtml(SingleBlockEditor editor, ContainerHtmlBuilder parent)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<TextLine> lines = editor.TextLines;

            // At most three lines are written. isLastLineInBlock compares with the full line
            // count, so with five lines none of the three written counts as last, and each still
            // gets its trailing break or space.
            int limit = Math.Min(lines.Count, 3);
            for (int lineIndex = 0; lineIndex < limit; lineIndex++)
            {
                TextLine line = lines[lineIndex];
                // A null line is skipped but still counts toward the three.
                if (line == null)
                    continue;

                bool isLastLineInBlock = lineIndex == lines.Count - 1;
                // Empty runs are dropped before conversion, so they produce no empty tags.
                IEnumerable<Run> runs = line.Runs.Where(r => !string.IsNullOrEmpty(r.Text));
                var htmlBuilders = runs.Select(r => CreateRunHtml(r, line, isLastLineInBlock)).ToList();
                // Adjacent runs with matching formatting collapse here; for example, two bold runs
                // become one strong holding both texts.
                HtmlBuilder.MergeMergeableTags(htmlBuilders);

                foreach (HtmlBuilder html in htmlBuilders)
                {
                    parent.AppendChild(html);
                }

                // A hard line break becomes a br, except after the block's last line.
                if (!isLastLineInBlock && line.EndType == TextLineEndType.LineBreak)
                {
                    parent.AppendChild(TagBuilder.LineBreak());
                }
            }

            // A second pass at parent level joins adjacent mergeable nodes that came from
            // different lines, or that were already in parent.
            parent.MergeChildren();
            return lines.Count <= 3;
        }

        private static HtmlBuilder CreateRunHtml(Run run, TextLine line, bool isLastLineInBlock)
        {
            // An image run is written as an img tag alone; its text and other formatting are
            // ignored.
            InlineImage image = run.GetValue(Formats.ImageProperty) as InlineImage;
            if (image != null)
            {
                return CreateImageHtml(image);
            }

            string text = run.Text;
            // When a line ends by wrapping at a word break, a space is appended to its last run,
            // so that run's last word is not joined to the first word of the next line.
            if (!isLastLineInBlock && line.EndType == TextLineEndType.WrappingAtWordBreak && line.IsLastRun(run))
            {
                text = text + " ";
            }
            HtmlBuilder html = new TextBuilder(text);

            string hyperlink = (string)run.GetValue(Formats.HyperlinkProperty);
            // An empty string counts as no link, as null does.
            bool isHyperlink = !string.IsNullOrEmpty(hyperlink);

            Color? background = null;
            Color? foreground = null;

            SolidColorBrush backgroundBrush = run.GetValue(Formats.BackgroundProperty) as SolidColorBrush;
            if (backgroundBrush != null)
            {
                // A transparent background is treated as no background.
                if (!backgroundBrush.Color.Equals(Colors.Transparent))
                {
                    background = backgroundBrush.Color;
                }
            }

            SolidColorBrush foregroundBrush = run.Foreground as SolidColorBrush;
            // On a link the editor's default link colour is left out; for all other cases black is
            // treated as the default and omitted.
            if (isHyperlink && foregroundBrush.Color.Equals(TextLine.DefaultHyperlinkForegroundColor))
            {
                // ignore the default foreground colour
            }
            else if (foregroundBrush != null)
            {
                if (!foregroundBrush.Color.Equals(Colors.Black))
                {
                    foreground = foregroundBrush.Color;
                }
            }

            // The wrapping order is fixed: em innermost, then strong, u and a, with the style span
            // outermost. A bold italic link yields <a
            // href="..."><strong><em>text</em></strong></a>.
            if (run.FontStyle == FontStyles.Italic)
            {
                html = html.SurroundWith("em");
            }
            if (run.FontWeight == FontWeights.Bold)
            {
                html = html.SurroundWith("strong");
            }
            // Underline is written only for runs that are not links, and only when TextDecorations
            // is == TextDecorations.Underline.
            if (!isHyperlink && run.TextDecorations == TextDecorations.Underline)
            {
                html = html.SurroundWith("u");
            }
            if (isHyperlink)
            {
                html = html.SurroundWith("a").WithAttribute("href", hyperlink);
            }
            html = ApplyStyle(html, foreground, background, run.FontSize, run.FontFamily);
            return html;
        }

        private static HtmlBuilder CreateImageHtml(InlineImage image)
        {
            TagBuilder builder = TagBuilder.Image();
            builder.SetAttribute("width", image.Width.ToString());
            builder.SetAttribute("Height", image.Height.ToString());

            return builder;
        }

        private static bool IsDefault(FontFamily fontFamily)
        {
            // A family counts as default, and is not written, if its Source equals the Portable
            // User Interface name or TextLine.DefaultFontFamily, ignoring case.
            return (fontFamily.Source.Equals("Portable User Interface", StringComparison.OrdinalIgnoreCase))
                || (fontFamily.Source.Equals(TextLine.DefaultFontFamily.Source, StringComparison.OrdinalIgnoreCase));
        }

        private static string MakeCssRgb(Color colour)
        {
            // Alpha is dropped; opaque red gives rgb(255, 0, 0).
            return "rgb(" + colour.R + ", " + colour.G + ", " + colour.B + ")";
        }

        static HtmlBuilder ApplyStyle(HtmlBuilder html, Color? foreground, Color? background, double fontSize, FontFamily fontFamily)
        {
            bool hasStyle = false;
            // The span is built up front but returned only when at least one property differs from
            // its default; otherwise html comes back unwrapped.
            TagBuilder tag = TagBuilder.Span();
            if (foreground != null)
            {
                tag.SetStyle("color", MakeCssRgb(foreground.Value));
                hasStyle = true;
            }
            if (background != null)
            {
                tag.SetStyle("background-color", MakeCssRgb(background.Value));
                hasStyle = true;
            }
            if (fontSize != TextLine.DefaultFontSize)
            {
                // The size is truncated to whole pixels: 13.7 becomes 13px.
                tag.SetStyle("font-size", (int)fontSize + "px");
                hasStyle = true;
            }
            if (!IsDefault(fontFamily))
            {
                // Fallback fonts are appended: Arial gives Arial,times,serif.
                tag.SetStyle("font-family", fontFamily.Source + ",times,serif");
                hasStyle = true;
            }
            if (hasStyle)
            {
                tag.AppendChild(html);
                return tag;
            }
            return html;
        }
    }
}
