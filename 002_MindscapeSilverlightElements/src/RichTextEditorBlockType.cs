/*
 * Declares the three rich text block kinds: a paragraph and two kinds of list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Mindscape.SilverlightElements
{
    public enum RichTextEditorBlockType
    {
        Paragraph,
        OrderedList,
        UnorderedList
    }
}
