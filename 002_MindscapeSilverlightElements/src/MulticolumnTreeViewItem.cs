using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A tree node whose rows are ListViewItems; a double-click on one of them toggles IsExpanded.
    /// </summary>
    public class MulticolumnTreeViewItem : TreeViewItem
    {
    }
}
