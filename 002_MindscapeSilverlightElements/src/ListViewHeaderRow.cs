/*
 * Lays out a column header row that follows the horizontal scrolling of the list beneath it and
 * publishes where a dragged column is dropped. The constructor queues SetupScrollViewers on the
 * dispatcher, so it runs after the constructor returns. SetupScrollViewers walks up the visual
 * tree to find the nearest ScrollViewer and the next one enclosing it. On every layout pass of the
 * outer one, the outer one's horizontal offset is copied into the inner one. Drop tracking uses
 * plain backing fields behind properties whose internal setters go through Set, so listeners hear
 * of a change only when the value actually differs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A Silverlight control which imitates a column header row on a ListView control.
    /// This control supports drag and drop of columns to reorder them.
    /// </summary>        
    public class ListViewHeaderRow : ListViewItemBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Identifies the ColumnHeaderContainerStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderContainerStyleProperty =
            DependencyProperty.Register("ColumnHeaderContainerStyle", typeof(Style), typeof(ListViewHeaderRow), null);

        /// <summary>
        /// Identifies the ColumnHeaderTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderTemplateProperty =
            DependencyProperty.Register("ColumnHeaderTemplate", typeof(DataTemplate), typeof(ListViewHeaderRow), null);

        /// <summary>
        /// Identifies the ColumnHeaderTemplateSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderTemplateSelectorProperty =
            DependencyProperty.Register("ColumnHeaderTemplateSelector", typeof(DataTemplateSelector), typeof(ListViewHeaderRow), null);

        /// <summary>
        /// Identifies the AllowsColumnReorder dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowsColumnReorderProperty =
            DependencyProperty.Register("AllowsColumnReorder", typeof(bool), typeof(ListViewHeaderRow), new PropertyMetadata(false));

        /// <summary>
        /// Instantiates a ListViewHeaderRow and sets the default style key.
        /// </summary>
        public ListViewHeaderRow()
        {
            DefaultStyleKey = typeof(ListViewHeaderRow);

            // It is safe to query the visual tree after this point.
            Dispatcher.BeginInvoke(() => SetupScrollViewers());
        }

        /// <summary>
        /// Outer of the two ScrollViewers found above this row; its horizontal offset is the one
        /// the header follows. Stays null when fewer than two ScrollViewers enclose the row.
        /// </summary>
        private ScrollViewer _topScrollViewer;
        /// <summary>
        /// Nearest ScrollViewer ancestor; it is the viewer moved to mirror the outer offset.
        /// </summary>
        private ScrollViewer _immediateScrollViewer;

        /// <summary>
        /// Runs once from the dispatcher queue; if no second ScrollViewer exists, no handler is
        /// attached and the header is never scrolled by this class.
        /// </summary>
        private void SetupScrollViewers()
        {
            FindContainingScrollViewers();

            // _topScrollViewer is only ever set after _immediateScrollViewer, so this check also
            // guarantees that the handler below has both viewers to work with.
            if (_topScrollViewer != null)
            {
                // LayoutUpdated fires on each layout pass, so the offset is re-copied whenever the
                // outer viewer lays out, not only when it scrolls.
                _topScrollViewer.LayoutUpdated += ScrollViewer_LayoutUpdated;
            }
        }

        private void ScrollViewer_LayoutUpdated(object sender, EventArgs e)
        {
            // The copy runs one way only, outer to inner; e.g. an outer offset of 250 puts the
            // inner viewer at 250 even if it had been scrolled elsewhere.
            _immediateScrollViewer.ScrollToHorizontalOffset(_topScrollViewer.HorizontalOffset);
        }

        /// <summary>
        /// These fields change only through the internal setters, which raise PropertyChanged with
        /// the matching property name.
        /// </summary>
        private double _columnDropRequestPosition;
        private bool _isRequestingColumnDropPosition;

        /// <summary>
        /// Returns the X position of at which a column has been dropped.  This value is only updated when
        /// <see cref="IsRequestingColumnDropPosition"/> is set to true.
        /// </summary>
        public double ColumnDropRequestPosition
        {
            get { return _columnDropRequestPosition; }
            internal set { Set(ref _columnDropRequestPosition, value, "ColumnDropRequestPosition"); }
        }

        /// <summary>
        /// Returns true if the control is in the state of awaiting the return of the column drop position.
        /// </summary>
        public bool IsRequestingColumnDropPosition
        {
            get { return _isRequestingColumnDropPosition; }
            internal set { Set(ref _isRequestingColumnDropPosition, value, "IsRequestingColumnDropPosition"); }
        }

        /// <summary>
        /// Gets or sets the style that is applied to a column header of a ListViewHeaderRow.
        /// </summary>
        public Style ColumnHeaderContainerStyle
        {
            get { return (Style)GetValue(ColumnHeaderContainerStyleProperty); }
            set { SetValue(ColumnHeaderContainerStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the data template used to display a column header.
        /// </summary>
        public DataTemplate ColumnHeaderTemplate
        {
            get { return (DataTemplate)GetValue(ColumnHeaderTemplateProperty); }
            set { SetValue(ColumnHeaderTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template selector used by the MulticolumnTreeView control
        /// to determine the column header template to use for a specific column.
        /// </summary>
        public DataTemplateSelector ColumnHeaderTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(ColumnHeaderTemplateSelectorProperty); }
            set { SetValue(ColumnHeaderTemplateSelectorProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether column reordering is enabled.
        /// </summary>
        public bool AllowsColumnReorder
        {
            get { return (bool)GetValue(AllowsColumnReorderProperty); }
            set { SetValue(AllowsColumnReorderProperty, value); }
        }

        /// <summary>
        /// Climbs parent by parent, starting from the row itself. The first ScrollViewer met
        /// becomes the immediate one and the second becomes the top one, where the walk stops. With
        /// one ScrollViewer or none, _topScrollViewer stays null.
        /// </summary>
        private void FindContainingScrollViewers()
        {
            DependencyObject currentControl = this;

            int scrollViewerCounter = 0;
            while (currentControl != null)
            {
                var chainScrollViewer = currentControl as ScrollViewer;
                if (chainScrollViewer != null)
                {
                    scrollViewerCounter++;
                    if (scrollViewerCounter == 1)
                    {
                        _immediateScrollViewer = chainScrollViewer;
                    }
                    else
                    {
                        _topScrollViewer = chainScrollViewer;
                        break;
                    }
                }

                // GetParent returns null once the root is passed, which ends the loop.
                currentControl = VisualTreeHelper.GetParent(currentControl);
            }
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Event handler for property changed events.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes the INotifyPropertyChanged.PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Updates the backing field and raises the INotifyPropertyChanged.PropertyChanged event.
        /// </summary>
        /// <typeparam name="T">The type of the property.</typeparam>
        /// <param name="field">The backing field.</param>
        /// <param name="value">The value.</param>
        /// <param name="propertyName">The name of the property.</param>
        private void Set<T>(ref T field, T value, string propertyName)
        {
            // object.Equals compares the boxed values, so assigning the same double or bool again
            // raises nothing; e.g. setting IsRequestingColumnDropPosition to true twice notifies
            // only once.
            if (!object.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        #endregion        
    }
}
