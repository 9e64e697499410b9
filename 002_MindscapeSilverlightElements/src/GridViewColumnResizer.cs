/*
 * Resizes a column by dragging: a press inside a ListViewHeaderRow records the pointer position in
 * that row's coordinates and captures the mouse, each move adds the horizontal distance since the
 * last recorded point to the column's width, and the release ends the drag. The constructor
 * registers with DoubleClickListener.Instance, and every press also raises the
 * IDoubleClickObserver event MouseLeftButtonPressed; OnDoubleClick sets the width to the column's
 * MinimumFitWidth.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Resources;
using Mindscape.SilverlightElements;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    public class GridViewColumnResizer : Control, IDoubleClickObserver
    {
        bool _resizing;
        /// <summary>
        /// Last pointer position, in the enclosing row's coordinates, from which the next width
        /// change is measured.
        /// </summary>
        Point _lastPoint;

        #region Event Definitions
        /// <summary>
        /// Backing delegate for the explicit IDoubleClickObserver event; OnMouseLeftButtonDown
        /// raises it with the press arguments.
        /// </summary>
        private event MouseButtonEventHandler _mouseLeftButtonPressed;
        #endregion

        public GridViewColumnResizer()
        {
            DefaultStyleKey = typeof(GridViewColumnResizer);

            DoubleClickListener.Instance.AddObserver(this);
        }

        #region Column

        public GridViewColumn Column
        {
            get { return (GridViewColumn)GetValue( ColumnProperty ); }
            set { SetValue(ColumnProperty, value ); }
        }

        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.Register( 
                "Column", 
                typeof(GridViewColumn), 
                typeof(GridViewColumnResizer), 
                new PropertyMetadata((PropertyChangedCallback)null ) );

        #endregion

        #region ColumnHeader
        public GridViewColumnHeader ColumnHeader
        {
            get { return (GridViewColumnHeader)GetValue( ColumnHeaderProperty ); }
            set { SetValue(ColumnHeaderProperty, value ); }
        }

        public static readonly DependencyProperty ColumnHeaderProperty =
            DependencyProperty.Register( 
                "ColumnHeader", 
                typeof( GridViewColumnHeader ), 
                typeof( GridViewColumnResizer ),
                new PropertyMetadata((PropertyChangedCallback)null ) );

        #endregion

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var presenter = FindContainingPresenter();

            if(presenter == null)
            {
                return;
            }

            _lastPoint = e.GetPosition(presenter);

            // Capture keeps moves coming to the resizer while the pointer travels beyond its own
            // area.
            CaptureMouse();
            _resizing = true;

            if (_mouseLeftButtonPressed != null)
            {
                _mouseLeftButtonPressed(this, e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();

            _resizing = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_resizing)
            {
                if (Column != null)
                {
                    var presenter = FindContainingPresenter();

                    if (presenter == null)
                    {
                        return;
                    }

                    var point = e.GetPosition(presenter);

                    var w = Column.Width;

                    var diff = point.X - _lastPoint.X;

                    // Example: width 100, last x 200 and pointer at 230 give 130, and the anchor
                    // moves to 230. The clamp keeps the width from going negative.
                    w = Math.Max(0, w + point.X - _lastPoint.X);

                    // When a leftward drag collapses the column the anchor is not moved: with
                    // width 20, anchor 200 and pointer 150 the width becomes 0 and stays 0 until
                    // the pointer goes back right of 200, after which it grows from there.
                    if (diff < 0 && w == 0)
                    {
                        Column.Width = 0;
                        return;
                    }
                    
                    Column.Width = w;

                    _lastPoint = point;
                }
            }
        }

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

        #region IDoubleClickObserver Members

        void IDoubleClickObserver.OnDoubleClick()
        {            
            // A MinimumFitWidth of 0 leaves the width unchanged.
            if(Column.MinimumFitWidth != 0)
            {
                Column.Width = Column.MinimumFitWidth;
            }
        }

        event MouseButtonEventHandler IDoubleClickObserver.MouseLeftButtonPressed
        {
            add { _mouseLeftButtonPressed += value; }
            remove { _mouseLeftButtonPressed -= value; }
        }
        #endregion
    }
}
