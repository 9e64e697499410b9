using System.Collections.ObjectModel;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// The columns of a ListView, shared by its header row and every row.
    /// </summary>
    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
    }
}
