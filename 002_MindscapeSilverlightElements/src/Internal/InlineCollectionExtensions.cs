using System.Collections;
using System.Windows.Documents;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// The list calls TextLine makes on an InlineCollection, through the collection's IList.
    /// </summary>
    internal static class InlineCollectionExtensions
    {
        internal static int IndexOf(this InlineCollection inlines, Inline inline)
        {
            return ((IList)inlines).IndexOf(inline);
        }

        internal static void Insert(this InlineCollection inlines, int index, Inline inline)
        {
            ((IList)inlines).Insert(index, inline);
        }

        internal static void RemoveAt(this InlineCollection inlines, int index)
        {
            ((IList)inlines).RemoveAt(index);
        }
    }
}
