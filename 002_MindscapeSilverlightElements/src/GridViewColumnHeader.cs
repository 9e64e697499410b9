/*
 * Lets a user drag a header sideways to move its column within the nearest enclosing
 * ListViewHeaderRow, when that row allows reordering. A press records the column under the pointer
 * and captures the mouse. Each move turns the pointer's x position into a drop slot by summing
 * column widths and tells the row where to draw its drop marker. The release moves the column into
 * that slot and hides the marker, and headers whose Role is Padding ignore all three handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    public class GridViewColumnHeader : Button
    {
        bool _dragging;
        /// <summary>
        /// Drop slot from 0 to the column count: the number of columns wholly left of the pointer,
        /// plus one when the pointer is in the right half of the column it is over.
        /// </summary>
        int _count;
        /// <summary>
        /// Index of the column grabbed at press time, which the release removes and reinserts.
        /// </summary>
        int _thisIndex;

        public GridViewColumnHeader()
        {
            DefaultStyleKey = typeof(GridViewColumnHeader);
        }

        #region Column

        public GridViewColumn Column
        {
            get { return (GridViewColumn)GetValue( ColumnProperty ); }
            set { SetValue( ColumnProperty, value ); }
        }

        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.Register( 
                "Column", 
                typeof(GridViewColumn), 
                typeof(GridViewColumnHeader), 
                new PropertyMetadata((PropertyChangedCallback)null ) );

        #endregion

        #region Role
        public GridViewColumnHeaderRole Role
        {
            get { return (GridViewColumnHeaderRole)GetValue( RoleProperty ); }
            set { SetValue( RoleProperty, value ); }
        }

        public static readonly DependencyProperty RoleProperty =
            DependencyProperty.Register( 
                "Role", 
                typeof( GridViewColumnHeaderRole ), 
                typeof( GridViewColumnHeader ),
                new PropertyMetadata( GridViewColumnHeaderRole.Normal ) );

        #endregion

        /// <summary>
        /// Walks up the visual tree from this header to the first ListViewHeaderRow, or returns
        /// null when there is none, in which case no reordering happens.
        /// </summary>
        private ListViewHeaderRow FindContainingPresenter()
        {
            for (var obj = (DependencyObject)this; obj != null; obj = VisualTreeHelper.GetParent(obj))
            {
                var p = obj as ListViewHeaderRow;
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            if (Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            var presenter = FindContainingPresenter();
            if (presenter != null && presenter.AllowsColumnReorder)
            {
                var position = e.GetPosition(presenter);

                double totalWidth = 0;
                _thisIndex = 0;
                _count = 0;

                // Example with widths 100, 100, 100 and a press at x = 160: the first column ends
                // at 100, so both counters become 1; the second ends at 200, and 160 lies 60 into
                // it, more than half of 100, so _count becomes 2 while _thisIndex stays 1.
                foreach(var c in presenter.Columns)
                {
                    var width = c.Width;
                    totalWidth += width;

                    if(totalWidth > position.X)
                    {
                        var diff = position.X - (totalWidth-width);
                        if (diff > width / 2)
                        {
                            _count++;
                        }
                        break;
                    }
                    _thisIndex++;
                    _count++;
                }
                
                CaptureMouse();
                _dragging = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            if(_dragging)
            {
                var presenter = FindContainingPresenter();
                if (presenter != null && presenter.AllowsColumnReorder)
                {
                    var column = presenter.Columns[_thisIndex];

                    // Removing the column shifts every later slot one place left, so a slot right
                    // of it is lowered by one; with three columns, dragging column 0 to slot 3
                    // gives 2, and the column ends up last.
                    if (_count == presenter.Columns.Count || _count > _thisIndex)
                    {
                        _count--;
                    }

                    // Equal values mean the drop lands on either edge of the grabbed column
                    // itself, so nothing moves; column 1 dropped at slot 2 gives 1 after the
                    // decrement.
                    if (_thisIndex != _count)
                    {
                        presenter.Columns.RemoveAt(_thisIndex);
                        presenter.Columns.Insert(_count, column);
                    }

                    presenter.IsRequestingColumnDropPosition = false;

                }
            }

            // Runs even when no drag started, so every release clears capture and the drag flag.
            ReleaseMouseCapture();
            _dragging = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            if(_dragging)
            {
                var presenter = FindContainingPresenter();
                if (presenter != null && presenter.AllowsColumnReorder)
                {
                    var position = e.GetPosition(presenter);

                    double totalWidth = 0;
                    // Only the drop slot is recomputed; _thisIndex keeps its press-time value so
                    // the release moves the column that was grabbed.
                    _count = 0;

                    foreach(var c in presenter.Columns)
                    {
                        var width = c.Width;
                        totalWidth += width;

                        if(totalWidth > position.X)
                        {
                            var diff = position.X - (totalWidth-width);
                            if (diff > width / 2)
                            {
                                _count++;
                            }
                            break;
                        }
                        _count++;
                    }

                    presenter.IsRequestingColumnDropPosition = true;
                    UpdateRequestPosition(presenter);
                }
            }            
        }

        /// <summary>
        /// Places the marker on the left edge of slot _count by summing the widths before it;
        /// widths 100 and 80 with slot 2 give 180, and slot 0 gives 0.
        /// </summary>
        private void UpdateRequestPosition(ListViewHeaderRow presenter)
        {
            double pos = 0;

            for (int i = 0; i < _count; i++)
            {
                var col = presenter.Columns[i];
                pos += col.Width;
            }
            presenter.ColumnDropRequestPosition = pos;
        }
    }
}
