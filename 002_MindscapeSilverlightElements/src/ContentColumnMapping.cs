namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// The content one cell of a row shows, with the column the cell is in.
    /// </summary>
    public class ContentColumnMapping
    {
        public ContentColumnMapping(object content, GridViewColumn column)
        {
            Content = content;
            Column = column;
        }

        public object Content { get; private set; }

        public GridViewColumn Column { get; private set; }
    }
}
