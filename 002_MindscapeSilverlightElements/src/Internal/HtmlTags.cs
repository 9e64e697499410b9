/*
 * HtmlBuilder is the node type of an HTML output tree: each node writes itself into a shared
 * StringBuilder, and containers write their children in insertion order. The base node never
 * merges. MergeMergeableTags folds adjacent siblings together when the left one reports it can
 * absorb the right one, which TagBuilder allows for matching inline tags.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mindscape.SilverlightElements.Internal
{
    public abstract class HtmlBuilder
    {
        public abstract void WriteTo(StringBuilder builder);

        internal virtual bool CanMerge(HtmlBuilder other)
        {
            return false;
        }

        internal virtual void Merge(HtmlBuilder other)
        {
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            WriteTo(builder);
            // Surrounding whitespace, such as the newline TagBuilder writes after a block tag, is
            // trimmed from the string form.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Wraps this node as the only child of a new tag and returns that tag, so chained calls
        /// build from the inside out: text.SurroundWith("em").SurroundWith("strong") writes
        /// &lt;strong&gt;&lt;em&gt;text&lt;/em&gt;&lt;/strong&gt;.
        /// </summary>
        internal TagBuilder SurroundWith(string tag)
        {
            TagBuilder builder = new TagBuilder(tag);
            builder.AppendChild(this);
            return builder;
        }

        internal static void MergeMergeableTags(List<HtmlBuilder> nodes)
        {
            // After a merge the index stays put, so the merged node is tested against its new
            // neighbour. Example: three matching em tags A, B, C: A absorbs B, then C, leaving one
            // node, and the loop ends when index reaches Count - 1.
            int index = 0;
            while(index < nodes.Count - 1)
            {
                if(nodes[index].CanMerge(nodes[index + 1]))
                {
                    nodes[index].Merge(nodes[index+1]);
                    nodes.RemoveAt(index + 1);
                }
                else
                {
                    index++;
                }
            }
        }
    }

    public abstract class ContainerHtmlBuilder : HtmlBuilder
    {
        private readonly List<HtmlBuilder> _children = new List<HtmlBuilder>();

        public void AppendChild(HtmlBuilder child)
        {
            _children.Add(child);
        }

        internal void AppendChildren(ContainerHtmlBuilder other)
        {
            // Adds the other container's child nodes themselves, not copies; the other container's
            // own list is left as it was.
            _children.AddRange(other._children);
        }

        public bool HasChildren
        {
            get
            {
                return _children.Count > 0;
            }
        }

        protected void WriteChildrenTo(StringBuilder builder)
        {
            foreach(HtmlBuilder child in _children)
            {
                child.WriteTo(builder);
            }
        }

        public void MergeChildren()
        {
            // Merges only direct children; deeper levels are not touched by this call.
            HtmlBuilder.MergeMergeableTags(_children);
        }
    }

    public class DocumentBuilder : ContainerHtmlBuilder
    {
        public override void WriteTo(StringBuilder builder)
        {
            WriteChildrenTo(builder);
        }
    }

    public class TextBuilder : HtmlBuilder
    {
        private readonly string _text;

        public TextBuilder(string text)
        {
            _text = text;
        }

        public override void WriteTo(StringBuilder builder)
        {
            // Text content is escaped with the attribute encoder, so &, ", < and > become
            // entities.
            builder.Append(TagBuilder.EncodeAttributeValue(_text));
        }
    }
}
