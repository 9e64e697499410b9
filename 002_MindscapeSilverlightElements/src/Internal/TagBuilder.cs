/*
 * TagBuilder is the element node of the HTML output tree. It holds a tag name, attributes and
 * inline styles, and writes its opening tag, then its children, then its closing tag. Text and
 * values are entity-escaped through EncodeAttributeValue, and fixed lists decide which tags are
 * followed by a newline. CanMerge and Merge let two adjacent inline tags with the same name,
 * attributes and styles become one, which is how the encoder collapses runs that share formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mindscape.SilverlightElements.Internal
{
    public class TagBuilder : ContainerHtmlBuilder
    {
        private readonly string _tag;
        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _styles = new Dictionary<string, string>();
        /// <summary>
        /// Only these inline tags may merge; block tags such as p or li never do.
        /// </summary>
        private static readonly string[] _mergeableTags = { "strong", "em", "u", "a", "span" };

        /// <summary>
        /// These lists only add newlines to the output, and matching against them ignores case, so
        /// "P" breaks like "p".
        /// </summary>
        private static List<string> _breakAfterCloseTags = new List<string> { "p", "ul", "ol", "li", "br" };
        private static List<string> _breakAfterOpenTags = new List<string> { "ul", "ol" };

        public TagBuilder(string tag)
        {
            _tag = tag;
        }

        public string Tag
        {
            get { return _tag; }
        }

        public bool BreakAfterOpenTag
        {
            get
            {
                return _breakAfterOpenTags.Any(t => t.Equals(_tag, StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool BreakAfterCloseTag
        {
            get
            {
                return _breakAfterCloseTags.Any(t => t.Equals(_tag, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void SetAttribute(string attribute, string value)
        {
            _attributes[attribute] = value;
        }

        public void SetStyle(string property, string value)
        {
            _styles[property] = value;
        }

        public TagBuilder WithStyle(string property, string value)
        {
            SetStyle(property, value);
            return this;
        }

        public TagBuilder WithAttribute(string attribute, string value)
        {
            SetAttribute(attribute, value);
            return this;
        }

        public override void WriteTo(StringBuilder builder)
        {
            builder.Append("<");
            builder.Append(_tag);
            // Attributes are written in the dictionary's enumeration order; a null value writes
            // the bare attribute name.
            foreach (var attribute in _attributes)
            {
                if (attribute.Value == null)
                {
                    builder.Append(" ").Append(attribute.Key);
                }
                else
                {
                    builder.AppendFormat(" {0}=\"{1}\"", attribute.Key, EncodeAttributeValue(attribute.Value));
                }
            }

            // All styles go into one style attribute with no space between entries: color then
            // font-size gives style="color: rgb(255, 0, 0);font-size: 20px;".
            if (_styles.Count > 0)
            {
                builder.Append(" style=\"");
                foreach (var style in _styles)
                {
                    builder.AppendFormat("{0}: {1};", EncodeAttributeValue(style.Key), EncodeAttributeValue(style.Value));
                }

                builder.Append("\"");
            }

            // A tag with no children is written self-closed, such as <br />; a tag with children
            // gets a separate closing tag.
            if (HasChildren)
            {
                builder.Append(">");
                if (BreakAfterOpenTag)
                {
                    builder.AppendLine();
                }
                WriteChildrenTo(builder);
                builder.AppendFormat("</{0}>", _tag);
            }
            else
            {
                builder.Append(" />");
            }

            // The newline after the closing tag is also written after self-closed tags, such as
            // br.
            if (BreakAfterCloseTag)
            {
                builder.AppendLine();
            }
        }

        internal static string EncodeAttributeValue(string value)
        {
            // Null passes through unchanged.
            if (value == null)
            {
                return value;
            }
            // & is replaced first so the entities added by the later replacements are not escaped
            // again: a<b becomes a&lt;b, not a&amp;lt;b.
            return value.Replace("&", "&amp;")
                        .Replace("\"", "&quot;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;");
        }

        internal override bool CanMerge(HtmlBuilder other)
        {
            TagBuilder otherTag = other as TagBuilder;

            // Tag names compare case-sensitively here, and attributes and styles must match
            // exactly, so two span tags that differ in a single style stay separate.
            return otherTag != null
                && otherTag._tag == _tag
                && _mergeableTags.Contains(_tag)
                && HasSameAttributes(otherTag)
                && HasSameStyle(otherTag);
        }

        internal override void Merge(HtmlBuilder other)
        {
            // The other tag's children are appended after this tag's own; removing the other tag
            // from its list is left to the caller, as MergeMergeableTags does.
            AppendChildren((TagBuilder)other);
        }

        private static bool DictionaryEquals(Dictionary<string, string> first, Dictionary<string, string> second)
        {
            // Key sets are compared first, so the lookups below cannot miss a key.
            bool hasExcess =
                first.Keys.Except(second.Keys).Any()
                || second.Keys.Except(first.Keys).Any();

            if (hasExcess) { return false; }

            foreach (string key in first.Keys)
            {
                // Values compare as strings by content.
                if (first[key] != second[key])
                {
                    return false;
                }
            }

            return true;
        }

        private bool HasSameAttributes(TagBuilder other)
        {
            return DictionaryEquals(_attributes, other._attributes);
        }

        private bool HasSameStyle(TagBuilder other)
        {
            return DictionaryEquals(_styles, other._styles);
        }

        public static TagBuilder LineBreak()
        {
            return new TagBuilder("br");
        }

        public static TagBuilder Span()
        {
            return new TagBuilder("span");
        }

        public static TagBuilder Image()
        {
            return new TagBuilder("img");
        }
    }
}
