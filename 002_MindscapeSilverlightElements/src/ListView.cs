/*
 * Extends ListBox into a multi-column list where every row container is a ListViewItem sharing the
 * control's single GridViewColumnCollection. Each column's MinimumFitWidth only ever grows, to the
 * widest measured header or cell content plus 15. Measuring is queued through
 * Dispatcher.BeginInvoke after the template is applied, after a header style or template change,
 * and after each row container is prepared, so the visual tree is walked later rather than inside
 * those calls. Rows report selection through PropertyChanged, and the control deselects the
 * previous row so at most one stays selected. Only the first eight items get a filled container,
 * and adding beyond eight raises the trial warning.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace Mindscape.SilverlightElements
{
    public class ListView : ListBox
    {
        /// <summary>
        /// Trial item cap: items at index 8 or above are not filled in by
        /// PrepareContainerForItemOverride, and an Add that leaves more than this many items
        /// triggers the warning.
        /// </summary>
        internal const int MaxItems = 8;

        public static readonly DependencyProperty ColumnHeaderContainerStyleProperty = DependencyProperty.Register("ColumnHeaderContainerStyle", typeof(Style), typeof(ListView), new PropertyMetadata(OnColumnHeaderContainerStyleChanged));

        public static readonly DependencyProperty ColumnHeaderTemplateProperty = DependencyProperty.Register("ColumnHeaderTemplate", typeof(DataTemplate), typeof(ListView), new PropertyMetadata(OnColumnHeaderTemplateChanged));

        public static readonly DependencyProperty AllowsColumnReorderProperty = DependencyProperty.Register("AllowsColumnReorder", typeof(bool), typeof(ListView), new PropertyMetadata(false));

        /// <summary>
        /// Shared by all instances; MinValue makes the first non-immediate call always show the
        /// message.
        /// </summary>
        private static DateTime _lastAlertedLicenceExceeded = DateTime.MinValue;

        /// <summary>
        /// Created once in the constructor and handed to every row container, so all rows and the
        /// header measure against the same column objects.
        /// </summary>
        private GridViewColumnCollection _columns;

        /// <summary>
        /// The row last seen becoming selected, used to clear that row when another one is
        /// selected.
        /// </summary>
        private ListViewItem _selectedItem;

        internal static void AlertLicenceExceeded(bool immediate)
        {
            // True while five minutes or less have passed since the last message; a message shown
            // at minute 0 suppresses non-immediate calls through minute 5.
            bool thirtyMinutesHaveNotPassed = (DateTime.UtcNow - _lastAlertedLicenceExceeded).TotalMinutes <= 5;

            // immediate forces the message, otherwise it shows at most once per five-minute
            // window.
            if (immediate || !thirtyMinutesHaveNotPassed)
            {
                MessageBox.Show("The trial edition of Mindscape Silverlight Elements limits the ListView to eight items.  You cannot currently add a new item.");

                // MessageBox.Show is modal and returns only when closed, so the window starts from
                // when the user dismisses the message.
                _lastAlertedLicenceExceeded = DateTime.UtcNow;
            }
        }

        public ListView()
        {
            DefaultStyleKey = typeof(ListView);

            LicensingUtils.NotifyTrialVersion();

            _columns = new GridViewColumnCollection();
        }

        public override void OnApplyTemplate()
        {
            // Measuring is queued on the dispatcher, so it runs after this call has returned
            // rather than against the tree as it stands right now.
            base.OnApplyTemplate();

            // Use the header row to determine the header content sizes.

            Dispatcher.BeginInvoke(new Action(SetMinimumColumnWidthsFromHeader));
        }

        public Style ColumnHeaderContainerStyle
        {
            get { return (Style)GetValue(ColumnHeaderContainerStyleProperty); }
            set { SetValue(ColumnHeaderContainerStyleProperty, value); }
        }

        private static void OnColumnHeaderContainerStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListView)d).OnColumnHeaderContainerStyleChanged();
        }

        private void OnColumnHeaderContainerStyleChanged()
        {
            // A new container style can change header sizes, so headers are remeasured later;
            // widths only grow, so a smaller style leaves earlier minimums in place.
            Dispatcher.BeginInvoke(new Action(SetMinimumColumnWidthsFromHeader));
        }

        public DataTemplate ColumnHeaderTemplate
        {
            get { return (DataTemplate)GetValue(ColumnHeaderTemplateProperty); }
            set { SetValue(ColumnHeaderTemplateProperty, value); }
        }

        private static void OnColumnHeaderTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ListView)d).OnColumnHeaderTemplateChanged();
        }

        private void OnColumnHeaderTemplateChanged()
        {
            // Same deferred header remeasure as for the container style, since a new template
            // changes header content.
            Dispatcher.BeginInvoke(new Action(SetMinimumColumnWidthsFromHeader));
        }

        /// <summary>
        /// Gets or sets a value indicating whether the columns can be reordered by dragging the column header.
        /// </summary>
        public bool AllowsColumnReorder
        {
            get { return (bool)GetValue(AllowsColumnReorderProperty); }
            set { SetValue(AllowsColumnReorderProperty, value); }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            ListViewItem presenter = element as ListViewItem;
            // Items at index MaxItems or beyond keep an empty container with no columns, content
            // or selection hook. IndexOf returns the first match, so a duplicate item takes the
            // index of its first occurrence.
            if (presenter != null && Items.IndexOf(item) < MaxItems)
            {
                presenter.Columns = this.Columns;
                presenter.Content = item;

                // Hooked here and unhooked in ClearContainerForItemOverride, so a reused container
                // does not collect duplicate handlers.
                presenter.PropertyChanged += GridViewRowPresenter_PropertyChanged;

                UpdateMinimumColumnWidthsDelegate updateDelegate = new UpdateMinimumColumnWidthsDelegate(UpdateMinimumColumnWidths);
                // Deferred so the row's cells exist and have been measured before their desired
                // widths are read.
                Dispatcher.BeginInvoke(updateDelegate, presenter);
            }
        }

        private delegate void UpdateMinimumColumnWidthsDelegate(ListViewItem presenter);

        /// <summary>
        /// Walks the row's visual tree: its ItemsPresenter, that presenter's first child StackPanel
        /// of cell ContentPresenters, each cell's ContentControl, then that control's
        /// ContentPresenter, whose DesiredSize gives the content width. A missing level ends the
        /// walk without error.
        /// </summary>
        private void UpdateMinimumColumnWidths(ListViewItem presenter)
        {
            ItemsPresenter itemsPresenter = presenter.GetDescendant<ItemsPresenter>();
            if (itemsPresenter != null)
            {
                if (VisualTreeHelper.GetChildrenCount(itemsPresenter) > 0)
                {
                    StackPanel cellsPanel = VisualTreeHelper.GetChild(itemsPresenter, 0) as StackPanel;
                    if (cellsPanel != null)
                    {
                        // Bounded by both counts, so with 3 columns and 5 cells only the first 3
                        // cells are measured, and with 5 columns and 3 cells the last 2 columns
                        // are untouched.
                        for (int i = 0; i < Math.Min(this.Columns.Count, VisualTreeHelper.GetChildrenCount(cellsPanel)); i++)
                        {
                            ContentPresenter cellPresenter = VisualTreeHelper.GetChild(cellsPanel, i) as ContentPresenter;
                            if (cellPresenter != null)
                            {
                                if (VisualTreeHelper.GetChildrenCount(cellPresenter) > 0)
                                {
                                    ContentControl cell = VisualTreeHelper.GetChild(cellPresenter, 0) as ContentControl;
                                    if (cell != null)
                                    {
                                        if (VisualTreeHelper.GetChildrenCount(cell) > 0)
                                        {
                                            ContentPresenter cellContet = VisualTreeHelper.GetChild(cell, 0) as ContentPresenter;
                                            // Content width plus 15, kept only if larger than the
                                            // current minimum: a 60-wide cell raises a minimum of
                                            // 50 to 75, and a later 40-wide cell leaves 75
                                            // unchanged.
                                            if (cellContet != null)
                                                Columns[i].MinimumFitWidth = Math.Max(cellContet.DesiredSize.Width + 10 + 5, Columns[i].MinimumFitWidth);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as UpdateMinimumColumnWidths but over the header row, where the
        /// TemplateSelectableContentControl is found by descendant search instead of as the direct
        /// child.
        /// </summary>
        private void SetMinimumColumnWidthsFromHeader()
        {
            ListViewHeaderRow headerRow = this.GetDescendant<ListViewHeaderRow>();
            ItemsPresenter headerPresenter = headerRow != null ? headerRow.GetDescendant<ItemsPresenter>() : null;
            if (headerPresenter != null)
            {
                if (VisualTreeHelper.GetChildrenCount(headerPresenter) > 0)
                {
                    StackPanel headersPanel = VisualTreeHelper.GetChild(headerPresenter, 0) as StackPanel;
                    if (headersPanel != null)
                    {
                        for (int i = 0; i < Math.Min(this.Columns.Count, VisualTreeHelper.GetChildrenCount(headersPanel)); i++)
                        {
                            ContentPresenter headerContentPresenter = VisualTreeHelper.GetChild(headersPanel, i) as ContentPresenter;
                            if (headerContentPresenter != null)
                            {
                                if (VisualTreeHelper.GetChildrenCount(headerContentPresenter) > 0) // Selectable content control
                                {
                                    TemplateSelectableContentControl header = headerContentPresenter.GetDescendant<TemplateSelectableContentControl>();
                                    if (header != null)
                                    {
                                        if (VisualTreeHelper.GetChildrenCount(header) > 0)
                                        {
                                            ContentPresenter headerContent = VisualTreeHelper.GetChild(header, 0) as ContentPresenter;
                                            // Same rule as for cells, so header and cell
                                            // measurements share one running maximum per column.
                                            if (headerContent != null)
                                                Columns[i].MinimumFitWidth = Math.Max(headerContent.DesiredSize.Width + 10 + 5, Columns[i].MinimumFitWidth);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a single selected row by deselecting the previously remembered row whenever
        /// another row reports an IsSelected change.
        /// </summary>
        private void GridViewRowPresenter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ListViewItem row = sender as ListViewItem;
            if (row != null && e.PropertyName.Equals("IsSelected"))
            {
                // The old row is deselected before _selectedItem moves on, so if that deselection
                // raises PropertyChanged again it arrives here with _selectedItem == row and
                // returns instead of recursing.
                if (_selectedItem == row) return;

                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = false;
                }

                _selectedItem = row;
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            ListViewItem presenter = element as ListViewItem;

            if (presenter != null)
            {
                presenter.Columns = this.Columns;
                presenter.Content = null;

                // Unhooking keeps a cleared container from affecting selection.
                presenter.PropertyChanged -= GridViewRowPresenter_PropertyChanged;
            }
        }

        /// <summary>
        /// Read-only: callers change the columns inside this collection, but the collection object
        /// itself cannot be replaced.
        /// </summary>
        public GridViewColumnCollection Columns
        {
            get { return _columns; }
        }

        /// <summary>
        /// Creates a <see cref="ListViewItem"/> element used to display an item.
        /// </summary>
        /// <returns>
        /// A <see cref="ListViewItem"/> that is the container for an item.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListViewItem();
        }

        /// <summary>
        /// Determines if the specified item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>
        /// true if the item is (or is eligible to be) its own container; otherwise, false.
        /// </returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is ListViewItem;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // Only Add actions are checked, and only once the count exceeds eight; the item is
            // still added, and the ninth add shows the warning unless one appeared in the last
            // five minutes.
            if (e.Action == NotifyCollectionChangedAction.Add && Items.Count > MaxItems)
            {
                ListView.AlertLicenceExceeded(false);
            }
        }

    }
}
