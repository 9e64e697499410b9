/*
 * Presents one list row that hands its content to each column, selects itself on a left click,
 * scrolls its list on the mouse wheel and toggles the enclosing tree item on a double-click. The
 * constructor registers the row with the shared MouseWheel and DoubleClickListener instances,
 * which are given the explicit IMouseWheelObserver and IDoubleClickObserver members at the end.
 * When the columns collection is replaced or edited, the row re-tracks the first column so that
 * FirstColumnWidth follows its width. It also raises PropertyChanged for ContentColumnList so that
 * bound presenters can rebuild their cells.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A Silverlight control that mimnics the behavior of the ListView control's ListViewItem.
    /// </summary>
    public class ListViewItem : ListViewItemBase, INotifyPropertyChanged, IMouseWheelObserver, IDoubleClickObserver
    {
        /// <summary>
        /// Identifies the AlternativeFirstCellContent dependency property.
        /// </summary>
        public static readonly DependencyProperty AlternativeFirstCellContentProperty =
            DependencyProperty.Register("AlternativeFirstCellContent", typeof(object), typeof(ListViewItem), null);

        /// <summary>
        /// Instantiates a ListViewItem and sets the default style key.
        /// </summary>
        public ListViewItem()
        {
            DefaultStyleKey = typeof(ListViewItem);

            // Every row created is registered. The explicit MouseEnter and MouseLeave members
            // below forward to this control's own mouse events.
            Mindscape.SilverlightElements.MouseWheel.Instance.AddObserver(this);
            DoubleClickListener.Instance.AddObserver(this);
        }

        #region MasterDetail Support

        #region Content Column Mapping
        /// <summary>
        /// Retrieves a collection of mappings between a content item and a GridViewColumn.
        /// Used only for scenarios that need to map a data item to a specific column (ie. the Master-Detail scenario).
        /// </summary>
        public ReadOnlyCollection<ContentColumnMapping> ContentColumnList
        {
            // A new list is built on every read, so callers get a snapshot; bindings learn of
            // column changes only through the ContentColumnList notifications raised in
            // OnColumnsChanged and Columns_CollectionChanged.
            get
            {
                var list = new List<ContentColumnMapping>();
                if (Columns != null)
                {
                    var i = 0;
                    foreach (GridViewColumn column in Columns)
                    {
                        // Only index 0 can take AlternativeFirstCellContent. For example, with
                        // three columns and the property set, the mappings are (alternative,
                        // col0), (Content, col1), (Content, col2); when it is null, all three
                        // columns get Content.
                        var content = i == 0 && (AlternativeFirstCellContent != null) ? AlternativeFirstCellContent : Content;

                        list.Add(new ContentColumnMapping(content, column));
                        i++;
                    }
                }
                // When Columns is null this is an empty collection, not null.
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// When used as a column mapping, sets an alternative content object to place in the first column.
        /// </summary>
        public object AlternativeFirstCellContent
        {
            get { return GetValue(AlternativeFirstCellContentProperty); }
            set { SetValue(AlternativeFirstCellContentProperty, value); }
        }
        #endregion

        #region Column Width
        /// <summary>
        /// Cached copy of the first column's width, refreshed from that column's WidthChanged
        /// event.
        /// </summary>
        private double _firstColumnWidth;
        
        /// <summary>
        /// Any add, remove, move or reset may change which column is first, so the first-column
        /// hookup is redone and the mapping list is announced as changed.
        /// </summary>
        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateFirstColumnWidth();
            OnPropertyChanged("ContentColumnList");
        }

        /// <summary>
        /// Column whose WidthChanged event is currently subscribed, kept so the handler can be
        /// detached when another column becomes first.
        /// </summary>
        private GridViewColumn _firstColumn;

        private void UpdateFirstColumnWidth() 
        {
            // Detaching first stops a column that has moved or been removed from still driving
            // FirstColumnWidth.
            if (_firstColumn != null)
            {
                _firstColumn.WidthChanged -= GridViewRowPresenter_WidthChanged;
            }

            // With no columns, the old column stays referenced but unsubscribed, and
            // FirstColumnWidth keeps its last value.
            if (Columns == null || Columns.Count == 0) return;

            _firstColumn = Columns[0];
            _firstColumn.WidthChanged += GridViewRowPresenter_WidthChanged;

            FirstColumnWidth = _firstColumn.Width;
        }

        /// <summary>
        /// Columns collection whose CollectionChanged event is currently subscribed.
        /// </summary>
        private INotifyCollectionChanged _observedColumns;

        /// <summary>
        /// Called when the columns collection of this item has been replaced.
        /// </summary>
        protected override void OnColumnsChanged()
        {            
            if (_observedColumns != null)
            {
                _observedColumns.CollectionChanged -= Columns_CollectionChanged;
            }
            _observedColumns = Columns;
            if (Columns != null)
            {
                // Hooks the new collection so that later edits reach Columns_CollectionChanged.
                Columns.CollectionChanged += Columns_CollectionChanged;                
            } 
            UpdateFirstColumnWidth();
            OnPropertyChanged("ContentColumnList");
        }
        
        private void GridViewRowPresenter_WidthChanged(object sender, EventArgs e)
        {
            // Reads the width from the tracked column rather than from sender.
            FirstColumnWidth = _firstColumn.Width;
        }

        /// <summary>
        /// Gets the width of the first column
        /// </summary>
        public double FirstColumnWidth
        {
            get { return _firstColumnWidth; }
            // PropertyChanged is raised on every assignment, even when the width is unchanged.
            private set
            {
                _firstColumnWidth = value;
                OnPropertyChanged("FirstColumnWidth");
            }
        }
        #endregion

        #endregion

        #region Selection
        /// <summary>
        /// Invoked whenever an unhandled <see cref="E:System.Windows.Controls.Control.MouseLeftButtonDown"/> routed 
        /// event reaches this class in its route. Implement this method to add class 
        /// handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.Input.MouseButtonEventArgs"/> 
        /// that contains the event data. The event data reports that the left mouse button 
        /// was pressed.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Selection is set and announced on every left press, even when the row is already
            // selected. Afterwards, handlers added through MouseLeftButtonPressed receive the same
            // event args.
            IsSelected = true;
            OnPropertyChanged("IsSelected");

            if (_mouseLeftButtonPressed != null)
            {
                _mouseLeftButtonPressed(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Called when the content of this item changes.
        /// </summary>
        /// <param name="oldContent">The previous content.</param>
        /// <param name="newContent">The new content.</param>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            OnPropertyChanged("Content");
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Event triggered whenever a this control istters a property changed event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoke the INotifyPropertyChanged.PropertyChanged event.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region IMouseWheelObserver Members

        /// <summary>
        /// Returns the nearest ScrollViewer at or above this row in the visual tree, or null when
        /// there is none.
        /// </summary>
        private ScrollViewer FindContainingScrollViewer()
        {
            DependencyObject currentControl = this;

            while (currentControl != null)
            {
                var scrollViewer = currentControl as ScrollViewer;
                if (scrollViewer != null)
                {
                    return scrollViewer;
                }

                currentControl = VisualTreeHelper.GetParent(currentControl);
            }
            return null;
        }

        void IMouseWheelObserver.OnMouseWheel(MouseWheelEventArgs args)
        {
            // Using a hardcoded scroll distance to avoid a bug
            // that occurs when querying the ListView's items during the
            // mouse wheel scroll operation.
            double delta = args.Delta;

            var scrollViewer = FindContainingScrollViewer();
            // With no containing ScrollViewer, the wheel event is ignored.
            if (scrollViewer == null) return;

            // The wheel delta is scaled by 60 and added to the current offset; e.g. an offset of
            // 500 and a delta of 2 request 620, and a negative delta moves the offset the other
            // way.
            double newOffset = scrollViewer.VerticalOffset + delta * 60;

            scrollViewer.ScrollToVerticalOffset(newOffset);
        }
        #endregion

        #region IDoubleClickObserver Members

        /// <summary>
        /// Holds handlers added through IDoubleClickObserver.MouseLeftButtonPressed;
        /// OnMouseLeftButtonDown invokes them after selecting the row.
        /// </summary>
        private MouseButtonEventHandler _mouseLeftButtonPressed;

        /// <summary>
        /// Toggles the nearest enclosing MulticolumnTreeViewItem; nothing happens when the row is
        /// not inside one.
        /// </summary>
        void IDoubleClickObserver.OnDoubleClick()
        {
            var item = FindContainingMulticolumnTreeViewItem();
            if (item != null)
            {
                item.IsExpanded = !item.IsExpanded;
            }
        }

        /// <summary>
        /// Uses the same upward walk as FindContainingScrollViewer, but matches
        /// MulticolumnTreeViewItem.
        /// </summary>
        private MulticolumnTreeViewItem FindContainingMulticolumnTreeViewItem()
        {
            DependencyObject currentControl = this;

            while (currentControl != null)
            {
                var item = currentControl as MulticolumnTreeViewItem;
                if (item != null)
                {
                    return item;
                }

                currentControl = VisualTreeHelper.GetParent(currentControl);
            }
            return null;
        }

        event MouseButtonEventHandler IDoubleClickObserver.MouseLeftButtonPressed
        {
            add { _mouseLeftButtonPressed += value; }
            remove { _mouseLeftButtonPressed -= value; }
        }

        /// <summary>
        /// Forwards to the control's own MouseEnter event instead of keeping a separate handler
        /// list; MouseLeave below does the same.
        /// </summary>
        event MouseEventHandler IMouseWheelObserver.MouseEnter
        {
            add { base.MouseEnter += value; }
            remove { base.MouseEnter -= value; }
        }

        event MouseEventHandler IMouseWheelObserver.MouseLeave
        {
            add { base.MouseLeave += value; }
            remove { base.MouseLeave -= value; }
        }
        #endregion
    }
}
