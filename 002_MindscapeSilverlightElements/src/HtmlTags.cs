/*
 * Turns an HTML string into a small tree of HtmlParseTag and HtmlParseText nodes by letting the
 * browser parse it. Parse assigns the markup to the innerHTML of a detached div and walks the
 * resulting DOM. AppendParse recurses depth first, adding each tag to its parent's list before its
 * children. Only the href attribute and five inline style properties are copied, so all other
 * markup detail is dropped. A result made of a lone text node is wrapped in a P tag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Browser;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Common base so tags and text can share one child list; it carries no data of its own.
    /// </summary>
    class HtmlParseElement
    {
    }

    class HtmlParseText : HtmlParseElement
    {
        public string Text { get; set; }
    }

    class HtmlParseTag : HtmlParseElement
    {
        public string Tag { get; set; }
        private readonly List<HtmlParseElement> _children = new List<HtmlParseElement>();
        /// <summary>
        /// Both dictionaries ignore key case, so "HREF" and "href" find the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are the DOM style property names from _knownStyles, such as fontSize, not CSS names
        /// such as font-size.
        /// </summary>
        private readonly Dictionary<string, string> _styles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<HtmlParseElement> Children { get { return _children; } }
        public Dictionary<string, string> Attributes { get { return _attributes; } }
        public Dictionary<string, string> Styles { get { return _styles; } }

    }

    class HtmlParser
    {
        internal static System.Collections.ObjectModel.ReadOnlyCollection<HtmlParseElement> Parse(string html)
        {
            // The div is created through the page's document but never attached; setting innerHTML
            // makes the browser build the DOM nodes that are then read back.
            HtmlElement parseHack = HtmlPage.Document.CreateElement("div");
            parseHack.SetProperty("innerHTML", html);

            List<HtmlParseElement> parsed = new List<HtmlParseElement>();
            // Only children exposed as HtmlElement are walked; any other top-level node is
            // skipped.
            foreach (ScriptObject scriptObject in parseHack.Children)
            {
                HtmlElement element = scriptObject as HtmlElement;
                if (element != null)
                    AppendParse(element, parsed);
            }

            // If the only top-level node is text, it is wrapped in a P tag; any other result,
            // including an empty one, is returned as it is.
            if(parsed.Count == 1 && parsed[0] is HtmlParseText)
            {
                HtmlParseTag paragraph = new HtmlParseTag { Tag = "P" };
                paragraph.Children.Add(parsed[0]);
                parsed = new List<HtmlParseElement> { paragraph };
            }
            
            return parsed.AsReadOnly();
        }

        /// <summary>
        /// Only these names are copied from the DOM; all other attributes and styles are discarded.
        /// </summary>
        static readonly string[] _knownAttributes = new[] { "href" };
        static readonly string[] _knownStyles = new[] { "fontSize", "fontFamily", "backgroundColor", "color", "listStyleType" };

        static void AppendParse(ScriptObject node, List<HtmlParseElement> parsed)
        {
            HtmlElement element = node as HtmlElement;
            if (element != null)
            {
                // A node with no tag name is treated as text, and its content is read from the DOM
                // data property.
                if (string.IsNullOrEmpty(element.TagName))
                {
                    HtmlParseText text = new HtmlParseText { Text = element.GetProperty("data").ToString() };
                    parsed.Add(text);
                }
                else
                {
                    HtmlParseTag tag = new HtmlParseTag { Tag = element.TagName };
                    parsed.Add(tag);
                    foreach (ScriptObject child in element.Children)
                    {
                        AppendParse(child, tag.Children);
                    }
                    CopyKnownAttributes(element, tag);
                    CopyKnownStyles(element, tag);
                }
            }
        }

        private static void CopyKnownAttributes(HtmlElement element, HtmlParseTag tag)
        {
            foreach (string attribute in _knownAttributes)
            {
                string value = element.GetAttribute(attribute);
                // Only a null value is skipped, so an attribute present with an empty value is
                // still copied.
                if (value != null)
                    tag.Attributes[attribute] = value;
            }
        }

        private static void CopyKnownStyles(HtmlElement element, HtmlParseTag tag)
        {
            // The style object is read through the scripting bridge; if it is null, no styles are
            // copied.
            ScriptObject style = (ScriptObject)element.GetProperty("style");
            if (style != null)
            foreach (string knownStyle in _knownStyles)
            {
                string value = style.GetProperty(knownStyle) as string;
                // Values that are not strings, or are empty, are left out, so Styles holds only
                // properties that have a value.
                if(!string.IsNullOrEmpty(value))
                    tag.Styles[knownStyle] = value.ToString();
            }
        }
    }
}
