/*
 * Shows a grid of month (or year) models whose count follows the available space, and keeps them
 * in step with a shared collection of selected dates. Size, MaxRows/MaxColumns or item-size
 * changes recompute Rows and Columns, either from the template's FixedCellSizeGrid or from
 * ActualWidth/ActualHeight. Each change to Rows or Columns runs UpdateItemsCollection, which
 * appends or trims models at the end. Mouse handlers on day buttons and the keyboard handler edit
 * SelectedDates. Its change handler marks day models selected and keeps SelectedDate in step. One
 * undo snapshot and one redo snapshot are taken before each edit and swapped by Ctrl+Z and Ctrl+Y.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Mindscape.SilverlightElements.Internal;
using System.Windows.Browser;
using System.Collections.Specialized;
using System.Globalization;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Items holds MultiCalendarMonthModel entries in Month view and MultiCalendarYearModel entries
    /// in Year view, never a mix, in ascending date order, and its count is kept at Rows * Columns.
    /// </summary>
    public class MultiCalendar : Control, INotifyPropertyChanged
    {
        #region Properties

        ObservableCollection<MultiCalendarItem> _items;
        public ObservableCollection<MultiCalendarItem> Items
        {
            get { return _items; }
            // The constructor assigns _items directly, so this notification only fires when
            // another setter call is added; the collection itself is otherwise mutated in place.
            private set
            {
                _items = value;
                OnPropertyChanged("Items");
            }
        }

        #region ItemWidth

        public static readonly DependencyProperty ItemWidthProperty
            = DependencyProperty.Register("ItemWidth", typeof(double), typeof(MultiCalendar),
            new PropertyMetadata(200.0d, OnItemWidthChanged));

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        static void OnItemWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnItemWidthChanged();
        }

        /// <summary>
        /// The grid, when present, decides how many cells fit, so it gets the new width before Rows
        /// and Columns are re-read from it.
        /// </summary>
        void OnItemWidthChanged()
        {
            if (_itemGrid != null)
                _itemGrid.DesiredChildWidth = ItemWidth;
            // Recomputed here as well as in UpdateRowsAndColumns because Columns may not change,
            // and then its setter would not refresh TotalWidth; for example 200 * 3 columns gives
            // 600.
            TotalWidth = ItemWidth * Columns;
            UpdateRowsAndColumns();
        }

        #endregion

        #region ItemHeight

        public static readonly DependencyProperty ItemHeightProperty
            = DependencyProperty.Register("ItemHeight", typeof(double), typeof(MultiCalendar),
            new PropertyMetadata(170.0d, OnItemHeightChanged));

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        static void OnItemHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnItemHeightChanged();
        }

        void OnItemHeightChanged()
        {
            if (_itemGrid != null)
                _itemGrid.DesiredChildHeight = ItemHeight;
            UpdateRowsAndColumns();
        }

        #endregion

        #region Culture

        public static readonly DependencyProperty CultureProperty
            = DependencyProperty.Register("Culture", typeof(CultureInfo), typeof(MultiCalendar),
            new PropertyMetadata(CultureInfo.CurrentCulture, OnCultureChanged));

        public CultureInfo Culture
        {
            get { return (CultureInfo)GetValue(CultureProperty); }
            set { SetValue(CultureProperty, value); }
        }

        static void OnCultureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnCultureChanged();
        }

        /// <summary>
        /// Only month models carry a culture, so this loop only runs in Month view; new months
        /// created later copy Culture when they are added.
        /// </summary>
        void OnCultureChanged()
        {
            if (ViewMode == MultiCalendarViewMode.Month)
                foreach (MultiCalendarMonthModel model in _items)
                    model.Culture = Culture;
        }

        #endregion

        #region Columns

        int _columns;
        /// <summary>
        /// Columns is clamped to 1..MaxColumns, and only a real change rebuilds the items and
        /// TotalWidth; for example setting 0 stores 1, and setting 5 with MaxColumns 3 stores 3.
        /// </summary>
        public int Columns
        {
            get
            {
                return _columns;
            }
            set
            {
                if (value < 1)
                    value = 1;
                if (value > MaxColumns)
                    value = MaxColumns;

                if (_columns != value)
                {
                    _columns = value;
                    UpdateItemsCollection();
                    // Update width
                    TotalWidth = ItemWidth * Columns;
                }
            }
        }

        #endregion

        #region Rows

        int _rows;
        /// <summary>
        /// Private because rows are only derived from the available height; the same 1..MaxRows
        /// clamp and change check as Columns apply.
        /// </summary>
        public int Rows
        {
            get
            {
                return _rows;
            }
            private set
            {
                if (value < 1)
                    value = 1;
                if (value > MaxRows)
                    value = MaxRows;

                if (_rows != value)
                {
                    _rows = value;
                    UpdateItemsCollection();
                }
            }
        }

        #endregion

        #region IsTodayHighlighted

        public static readonly DependencyProperty IsTodayHighlightedProperty
            = DependencyProperty.Register("IsTodayHighlighted", typeof(bool), typeof(MultiCalendar),
            new PropertyMetadata(true, OnIsTodayHighlightedChanged));

        public bool IsTodayHighlighted
        {
            get { return (bool)GetValue(IsTodayHighlightedProperty); }
            set { SetValue(IsTodayHighlightedProperty, value); }
        }

        static void OnIsTodayHighlightedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnIsTodayHighlightedChanged();
        }

        /// <summary>
        /// Only today's day model is touched, and only when today's month, or the month next to an
        /// edge item, is on show.
        /// </summary>
        void OnIsTodayHighlightedChanged()
        {
            UpdateTodayHighlight();
        }

        #endregion

        #region MaxRows

        public static readonly DependencyProperty MaxRowsProperty
            = DependencyProperty.Register("MaxRows", typeof(int), typeof(MultiCalendar),
            new PropertyMetadata(1, OnMaxRowsChanged));

        public int MaxRows
        {
            get { return (int)GetValue(MaxRowsProperty); }
            set { SetValue(MaxRowsProperty, value); }
        }

        static void OnMaxRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnMaxRowsChanged();
        }

        /// <summary>
        /// A value below 1 is corrected by setting MaxRows again, which re-enters this callback
        /// with 1 and runs the else branch that time.
        /// </summary>
        void OnMaxRowsChanged()
        {
            if (MaxRows < 1)
                MaxRows = 1;
            else
            {
                // Rows is lowered first so the item count shrinks before the grid is told the new
                // limit and the layout is re-read.
                if (Rows > MaxRows)
                    Rows = MaxRows;
                if (_itemGrid != null)
                    _itemGrid.MaxRows = MaxRows;
                UpdateRowsAndColumns();
            }
        }

        #endregion

        #region MaxColumns

        public static readonly DependencyProperty MaxColumnsProperty
            = DependencyProperty.Register("MaxColumns", typeof(int), typeof(MultiCalendar),
            new PropertyMetadata(1, OnMaxColumnsChanged));

        public int MaxColumns
        {
            get { return (int)GetValue(MaxColumnsProperty); }
            set { SetValue(MaxColumnsProperty, value); }
        }

        static void OnMaxColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnMaxColumnsChanged();
        }

        /// <summary>
        /// Mirrors OnMaxRowsChanged: values below 1 re-enter as 1, and Columns is clamped before
        /// the grid and layout are refreshed.
        /// </summary>
        void OnMaxColumnsChanged()
        {
            if (MaxColumns < 1)
                MaxColumns = 1;
            else
            {
                if (Columns > MaxColumns)
                    Columns = MaxColumns;
                if (_itemGrid != null)
                    _itemGrid.MaxColumns = MaxColumns;
                UpdateRowsAndColumns();
            }
        }

        #endregion

        #region SelectionMode

        public static readonly DependencyProperty SelectionModeProperty
            = DependencyProperty.Register("SelectionMode", typeof(CalendarSelectionMode), typeof(MultiCalendar),
            new PropertyMetadata(CalendarSelectionMode.SingleDate, OnSelectionModeChanged));

        public CalendarSelectionMode SelectionMode
        {
            get { return (CalendarSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnSelectionModeChanged();
        }

        /// <summary>
        /// An active drag is undone first, and both history snapshots are dropped so a later undo
        /// or redo cannot restore a selection made under the previous mode.
        /// </summary>
        void OnSelectionModeChanged()
        {
            if (_isMouseDown)
                CancelDrag();
            _previousSelection = null;
            _nextSelection = null;
            SelectedDates.SelectionMode = SelectionMode;
        }

        #endregion

        #region SelectedDate

        public static readonly DependencyProperty SelectedDateProperty
            = DependencyProperty.Register("SelectedDate", typeof(DateTime?), typeof(MultiCalendar),
            new PropertyMetadata(null, OnSelectedDateChanged));

        public DateTime? SelectedDate
        {
            get { return (DateTime?)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiCalendar)d).OnSelectedDateChanged();
        }

        public event PropertyChangedEventHandler SelectedDateChanged;

        /// <summary>
        /// When the change comes from SelectedDates_CollectionChanged the flag is set, so the date
        /// is not fed back into the collection; an outside set adds the date part only, and null
        /// clears the whole selection.
        /// </summary>
        void OnSelectedDateChanged()
        {
            if (!_settingSelectedDateInternal)
            {
                if (SelectedDate == null)
                    SelectedDates.Clear();
                else
                    SelectedDates.Add(SelectedDate.Value.Date);
            }
            // Raised for both outside and internal changes, after SelectedDates has been updated.
            if (SelectedDateChanged != null)
                SelectedDateChanged(this, new PropertyChangedEventArgs("SelectedDate"));
        }

        #endregion

        #region ViewMode / FocusedDate

        MultiCalendarViewMode _viewMode;
        public MultiCalendarViewMode ViewMode
        {
            get { return _viewMode; }
            private set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    OnPropertyChanged("ViewMode");
                }
            }
        }

        /// <summary>
        /// Replaces every item with Rows * Columns consecutive years starting at the given year;
        /// for example 2 rows by 3 columns from 2008 gives 2008 through 2013.
        /// </summary>
        void FillYears(int year)
        {
            _items.Clear();
            int totalItems = Rows * Columns;
            for (int i = 0; i < totalItems; i++)
            {
                _items.Add(new MultiCalendarYearModel(year));
                year++;
            }
        }

        /// <summary>
        /// Starting the years at the clicked month's year minus its index puts that year in the
        /// same cell; clicking March 2010 at index 2 fills 2008, 2009, 2010, ...
        /// </summary>
        public void IncrementViewMode(MultiCalendarItem item)
        {
            int indexOfItem = _items.IndexOf(item);
            if (ViewMode == MultiCalendarViewMode.Month)
            {
                MultiCalendarMonthModel month = item as MultiCalendarMonthModel;
                FocusedDate = month.Date;
                FillYears(month.Date.Year - indexOfItem);
                ViewMode = MultiCalendarViewMode.Year;
            }
        }

        /// <summary>
        /// Recorded when switching to Year view and not read by any code here.
        /// </summary>
        internal DateTime FocusedDate { get; set; }

        /// <summary>
        /// The index of the matching year becomes a month offset, so the chosen month lands in that
        /// same cell: index 2 with May 2010 starts the months at March 2010, and UpdateMonths then
        /// appends the rest.
        /// </summary>
        public void DecreaseViewMode(MultiCalendarItem item)
        {
            if (ViewMode == MultiCalendarViewMode.Year)
            {
                MultiCalendarMonthModel month = item as MultiCalendarMonthModel;
                int indexOfItem = 0;
                foreach (MultiCalendarYearModel year in Items)
                {
                    if (year.Year == month.Date.Year)
                        break;
                    indexOfItem++;
                }

                _items.Clear();
                _items.Add(new MultiCalendarMonthModel(month.Date.AddMonths(-indexOfItem), SelectedDates) { Culture = Culture });
                UpdateMonths();

                ViewMode = MultiCalendarViewMode.Month;
                UpdateTodayHighlight();
            }
        }

        #endregion

        #region TotalWidth

        double _totalWidth;
        public double TotalWidth
        {
            get { return _totalWidth; }
            private set
            {
                if (_totalWidth != value)
                {
                    _totalWidth = value;
                    OnPropertyChanged("TotalWidth");
                }
            }
        }

        #endregion

        #region SelectedDates

        /// <summary>
        /// The single selection store; the month models receive this same instance, and its
        /// CollectionChanged event drives day highlighting and SelectedDate.
        /// </summary>
        public MultiCalendarDateCollection SelectedDates { get; private set; }

        #endregion

        #region ChangeMonthCommand

        ICommand _changeMonthCommand;
        /// <summary>
        /// Created on first read; its int parameter is a signed month offset passed to ChangeMonth,
        /// and CanChangeMonth stops paging past year 1 or the last month DateTime can hold.
        /// </summary>
        public ICommand ChangeMonthCommand
        {
            get
            {
                if (_changeMonthCommand == null)
                {
                    _changeMonthCommand = new DelegateCommand<int>(
                        delegate(int param) { ChangeMonth(param); },
                        delegate(int param) { return CanChangeMonth(param); });
                }
                return _changeMonthCommand;
            }
        }

        #endregion

        #region ChangeItemCommand

        ICommand _changeItemCommand;
        /// <summary>
        /// The same as ChangeMonthCommand, but it pages months or years depending on ViewMode.
        /// </summary>
        public ICommand ChangeItemCommand
        {
            get
            {
                if (_changeItemCommand == null)
                {
                    _changeItemCommand = new DelegateCommand<int>(
                        (param) => ChangeItem(param),
                        (param) => CanChangeItem(param));
                }
                return _changeItemCommand;
            }
        }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Starts in Month view with a single month for the current date, which suits the 1 x 1
        /// layout until the size is known.
        /// </summary>
        public MultiCalendar()
        {
            DefaultStyleKey = typeof(MultiCalendar);
            _viewMode = MultiCalendarViewMode.Month;
            _rows = 1;
            _columns = 1;
            _items = new ObservableCollection<MultiCalendarItem>();
            _items.Add(new MultiCalendarMonthModel(DateTime.Now) { DisplayNextMonthDays = false });

            UpdateItemsCollection();
            SizeChanged += new SizeChangedEventHandler(DateTimePicker_SizeChanged);

            // SelectedDates is created after the first UpdateItemsCollection, so the models
            // created up to here are not given the collection.
            SelectedDates = new MultiCalendarDateCollection();
            SelectedDates.CollectionChanged += new NotifyCollectionChangedEventHandler(SelectedDates_CollectionChanged);

            LicensingUtils.NotifyTrialVersion();
        }

        #endregion

        #region Methods (protected)

        #region Event Handlers

        /// <summary>
        /// While a drag is in progress, leaving the control captures the mouse so moves and the
        /// button release are still seen outside it.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (_isMouseDown)
                CaptureMouse();
        }

        /// <summary>
        /// Re-entering hands input back to the day buttons, so their enter and move handlers
        /// continue the drag.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            ReleaseMouseCapture();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            _isMouseDown = false;
        }

        /// <summary>
        /// Ctrl+Z and Ctrl+Y also end any drag, so that a later mouse move cannot extend a
        /// selection that has just been swapped.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.Key)
            {
                case Key.Escape:
                    CancelDrag();
                    break;

                case Key.Z:
                    if (IsHoldingCtrl())
                    {
                        UndoSelection();
                        _isMouseDown = false;
                    }
                    break;

                case Key.Y:
                    if (IsHoldingCtrl())
                    {
                        RedoSelection();
                        _isMouseDown = false;
                    }
                    break;

                case Key.Right:
                    Right();
                    break;

                case Key.Down:
                    Down();
                    break;

                case Key.Left:
                    Left();
                    break;

                case Key.Up:
                    Up();
                    break;

                case Key.Home:
                    if (IsHoldingCtrl())
                        SelectToday();
                    break;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Replaces the whole selection with today's date and pages the months so that today is
        /// visible.
        /// </summary>
        void SelectToday()
        {
            SelectedDates.Clear();
            SelectedDates.Add(DateTime.Now.Date);
            BringIntoView(DateTime.Now.Date);
        }

        private void Right()
        {
            ChangeDay(1);
        }

        private void Down()
        {
            ChangeDay(7);
        }

        private void Left()
        {
            ChangeDay(-1);
        }

        private void Up()
        {
            ChangeDay(-7);
        }

        /// <summary>
        /// A single date moves by delta days, clamped at the DateTime limits; with several dates
        /// the selection collapses to its latest date (forward) or earliest date (backward) without
        /// moving. Example: Jan 10 with delta -7 gives Jan 3.
        /// </summary>
        private void ChangeDay(int delta)
        {
            CreatePreviousSelection();
            if (SelectedDates.Count > 0)
            {
                _nextSelection = null;
                DateTime target = delta > 0 ? SelectedDates.LatestDate.Value : SelectedDates.EarliestDate.Value;
                if (SelectedDates.Count == 1)
                {
                    if (delta < 0)
                    {
                        // Comparing against MinValue + 7 instead of calling AddDays first avoids
                        // the overflow exception; a target Jan 3 of year 1 with delta -7 becomes
                        // MinValue.
                        if (DateTime.MinValue.AddDays(-delta) > target)
                            target = DateTime.MinValue;
                        else
                            target = target.AddDays(delta);
                    }
                    else
                    {
                        if (DateTime.MaxValue.AddDays(-delta) < target)
                            target = DateTime.MaxValue;
                        else
                            target = target.AddDays(delta);
                    }
                }
                // Marking the clear as temporary stops the change handler from setting
                // SelectedDate to null and raising SelectedDateChanged before the new date is
                // added.
                SelectedDates.IsClearTemporary = true;
                SelectedDates.Clear();
                SelectedDates.IsClearTemporary = false;
                SelectedDates.Add(target);
                BringIntoView(target);
            }
        }

        /// <summary>
        /// After a mouse selection ends, the view is paged to the earliest date only when the whole
        /// selection lies outside the visible months; a range that overlaps any visible month
        /// leaves the view alone.
        /// </summary>
        private void FinalizeSelection()
        {
            if (SelectedDates.Count > 0)
            {
                // Reads the items as month models, so this only works in Month view, which is the
                // only view with day buttons.
                MultiCalendarMonthModel first = _items[0] as MultiCalendarMonthModel;
                MultiCalendarMonthModel last = _items[_items.Count - 1] as MultiCalendarMonthModel;
                DateTime firstMonthFirstDay = new DateTime(first.Date.Year, first.Date.Month, 1);
                DateTime lastMonthLastDay = new DateTime(last.Date.Year, last.Date.Month, DateTime.DaysInMonth(last.Date.Year, last.Date.Month));
                DateTime dateFrom = SelectedDates.EarliestDate.Value;
                DateTime dateTo = SelectedDates.LatestDate.Value;
                if (dateFrom > lastMonthLastDay || dateTo < firstMonthFirstDay)
                {
                    DateTime date = dateFrom;
                    BringIntoView(date);
                }
            }
        }

        /// <summary>
        /// Does nothing in Year view; in Month view, a date before the first visible day or after
        /// the last visible day pages by the month count that GetMonthDifference returns from that
        /// edge, negated and passed to ChangeMonth.
        /// </summary>
        public void BringIntoView(DateTime date)
        {
            if (ViewMode == MultiCalendarViewMode.Month)
            {
                MultiCalendarMonthModel first = _items[0] as MultiCalendarMonthModel;
                MultiCalendarMonthModel last = _items[_items.Count - 1] as MultiCalendarMonthModel;
                DateTime firstMonthFirstDay = new DateTime(first.Date.Year, first.Date.Month, 1);
                DateTime lastMonthLastDay = new DateTime(last.Date.Year, last.Date.Month, DateTime.DaysInMonth(last.Date.Year, last.Date.Month));
                if (firstMonthFirstDay > date)
                {
                    CalendarInfo cal = new CultureCalendarInfo(Culture);
                    int numMonthsToChange = cal.GetMonthDifference(firstMonthFirstDay, date);
                    ChangeMonth(-numMonthsToChange);
                }
                else if (lastMonthLastDay < date)
                {
                    CalendarInfo cal = new CultureCalendarInfo(Culture);
                    int numMonthsToChange = cal.GetMonthDifference(lastMonthLastDay, date);
                    ChangeMonth(-numMonthsToChange);
                }
            }
        }

        /// <summary>
        /// Removed dates are unmarked and added dates are marked on any visible day model,
        /// including the adjacent-month days of the edge months.
        /// </summary>
        void SelectedDates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (DateTime date in e.OldItems)
                {
                    MultiCalendarMonthModel month = GetMonth(date);
                    if (month != null)
                    {
                        MultiCalendarDayModel day = month.GetDay(date);
                        if (day != null)
                            day.IsSelected = false;
                    }
                }

            if (e.NewItems != null)
                foreach (DateTime date in e.NewItems)
                {
                    MultiCalendarMonthModel month = GetMonth(date);
                    if (month != null)
                    {
                        MultiCalendarDayModel day = month.GetDay(date);
                        if (day != null)
                            day.IsSelected = true;
                    }
                }

            // Skipped during a temporary clear; otherwise SelectedDate is null when nothing is
            // selected, stays as it is while still selected, and otherwise moves to the earliest
            // date. The flag stops OnSelectedDateChanged from writing back into the collection.
            if (!SelectedDates.IsClearTemporary)
            {
                _settingSelectedDateInternal = true;
                if (SelectedDates.Count == 0)
                    SelectedDate = null;
                else
                {
                    if (SelectedDate == null || !SelectedDates.Contains(SelectedDate.Value))
                        SelectedDate = SelectedDates.EarliestDate;
                }
                _settingSelectedDateInternal = false;
            }
        }

        /// <summary>
        /// Returns the model showing the date's month; the first model also answers for the month
        /// before it and the last model for the month after it, because those models show the
        /// neighbouring days. Example: with Mar and Apr 2010 visible, Feb 15 maps to Mar and May 3
        /// maps to Apr.
        /// </summary>
        MultiCalendarMonthModel GetMonth(DateTime date)
        {
            if (ViewMode == MultiCalendarViewMode.Month)
            {
                int i = 0;
                foreach (MultiCalendarMonthModel model in _items)
                {
                    i++;
                    if (model.Date.Year == date.Year && model.Date.Month == date.Month)
                        return model;
                    // The check for January of year 1 keeps AddMonths(-1) from going below
                    // DateTime.MinValue.
                    if (i == 1 && (model.Date.Year != 1 || model.Date.Month != 1)) // Take previous month
                    {
                        DateTime dt = model.Date.AddMonths(-1);
                        if (dt.Date.Year == date.Year && dt.Date.Month == date.Month)
                            return model;
                    }
                    // The mirror guard stops AddMonths(1) from going past DateTime.MaxValue on the
                    // last model.
                    if (i == _items.Count && (model.Date.Year != DateTime.MaxValue.Year || model.Date.Month != DateTime.MaxValue.Month)) // Take next
                    {
                        DateTime dt = model.Date.AddMonths(1);
                        if (dt.Date.Year == date.Year && dt.Date.Month == date.Month)
                            return model;
                    }
                }
            }
            return null;
        }

        #endregion
        #region Overrides

        /// <summary>
        /// SetupItemGrid is queued on the dispatcher instead of running inline, so the grid lookup
        /// runs after the current template pass.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Dispatcher.BeginInvoke(new Action(SetupItemGrid));
        }

        #endregion

        #endregion

        #region Methods (private)

        /// <summary>
        /// Pushes the current sizes and limits into the grid found in the template; until it is
        /// found, UpdateRowsAndColumns falls back to its own arithmetic.
        /// </summary>
        void SetupItemGrid()
        {
            _itemGrid = VisualTreeUtils.GetChild<FixedCellSizeGrid>(this);

            if (_itemGrid != null)
            {
                _itemGrid.DesiredChildWidth = ItemWidth;
                _itemGrid.DesiredChildHeight = ItemHeight;
                _itemGrid.MaxColumns = MaxColumns;
                _itemGrid.MaxRows = MaxRows;
            }
        }

        void DateTimePicker_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRowsAndColumns();
        }

        /// <summary>
        /// Without a grid, cells are counted by truncating division: ActualWidth 650 and ItemWidth
        /// 200 give 3 columns, then the setter clamps to MaxColumns. A size of 0 means fill up to
        /// the maximum.
        /// </summary>
        void UpdateRowsAndColumns()
        {
            if (_itemGrid != null)
            {
                Columns = _itemGrid.Columns;
                Rows = _itemGrid.Rows;
            }
            else
            {
                double itemWidth = ItemWidth;
                double itemHeight = ItemHeight;

                double width = ActualWidth;
                double height = ActualHeight;

                Columns = itemWidth == 0 ? MaxColumns : (int)(width / itemWidth);
                Rows = itemHeight == 0 ? MaxRows : (int)(height / itemHeight);
            }
            TotalWidth = ItemWidth * Columns;
        }

        /// <summary>
        /// CanExecuteChanged is raised because adding or removing cells changes which dates are
        /// visible.
        /// </summary>
        void UpdateItemsCollection()
        {
            if (ViewMode == MultiCalendarViewMode.Month)
                UpdateMonths();
            else if (ViewMode == MultiCalendarViewMode.Year)
                UpdateYears();

            // Notify commands with conditional button states
            if (_changeItemCommand != null)
                ((DelegateCommand<int>)_changeItemCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Appends months after the current last one until Rows * Columns are shown, then trims any
        /// extra from the end. Example: Mar 2010 alone with a 2 x 3 layout gains Apr through Aug.
        /// Only the last month keeps DisplayNextMonthDays.
        /// </summary>
        void UpdateMonths()
        {
            int total = Rows * Columns;
            MultiCalendarMonthModel lastDate = _items[_items.Count - 1] as MultiCalendarMonthModel;
            lastDate.DisplayNextMonthDays = false;
            DateTime dateTime = lastDate.Date;
            bool lastHasNoNextMonth = true;
            // When the last month is within one month of DateTime.MaxValue, nothing is appended,
            // so the grid can end up with fewer months than cells.
            if (DateTime.MaxValue.AddMonths(-1) > DateTimeUtils.StartOfMonth(dateTime))
            {
                dateTime = lastDate.Date.AddMonths(1);
                lastHasNoNextMonth = false;
            }
            int i = _items.Count;
            while (i < total && !lastHasNoNextMonth)
            {
                _items.Add(new MultiCalendarMonthModel(dateTime, SelectedDates) { Culture = Culture, DisplayNextMonthDays = false, DisplayPreviousMonthDays = false });
                // Stops just before the next AddMonths would pass DateTime.MaxValue.
                if (DateTime.MaxValue.Date.AddMonths(-1) < dateTime)
                    break;
                dateTime = dateTime.AddMonths(1);
                i++;
            }
            while (_items.Count > total)
                _items.RemoveAt(_items.Count - 1);

            lastDate = _items[_items.Count - 1] as MultiCalendarMonthModel;
            lastDate.DisplayNextMonthDays = true;
            UpdateTodayHighlight();

            if (_changeMonthCommand != null)
                ((DelegateCommand<int>)_changeMonthCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Does the same for years: appends years after the last until there are Rows * Columns,
        /// with the same upper guard, and then trims from the end.
        /// </summary>
        void UpdateYears()
        {
            int total = Rows * Columns;
            MultiCalendarYearModel lastDate = _items[_items.Count - 1] as MultiCalendarYearModel;
            DateTime dateTime = new DateTime(lastDate.Year, 1, 1);
            bool lastHasNoNextMonth = true;
            if (DateTime.MaxValue.AddYears(-1) > DateTimeUtils.StartOfMonth(dateTime))
            {
                dateTime = dateTime.AddYears(1);
                lastHasNoNextMonth = false;
            }
            int i = _items.Count;
            while (i < total && !lastHasNoNextMonth)
            {
                _items.Add(new MultiCalendarYearModel(dateTime.Year));
                if (DateTime.MaxValue.Date.AddYears(-1) < dateTime)
                    break;
                dateTime = dateTime.AddYears(1);
                i++;
            }
            while (_items.Count > total)
                _items.RemoveAt(_items.Count - 1);
        }

        #endregion

        #region ChangeMonthCommand/ChangeItemCommand/ChangeMonth/ChangeYear

        /// <summary>
        /// Pages the month window by a signed number of months. A negative value inserts earlier
        /// months at the front; a positive value removes months from the front and appends after
        /// the old last month; the end is then trimmed to Rows * Columns.
        /// </summary>
        private void ChangeMonth(int parameter)
        {
            MultiCalendarMonthModel firstDate = _items[0] as MultiCalendarMonthModel;
            DateTime defaultFirstDateTime = firstDate.Date;

            MultiCalendarMonthModel lastDate = _items[_items.Count - 1] as MultiCalendarMonthModel;
            lastDate.DisplayNextMonthDays = false;
            DateTime dateTime = lastDate.Date;
            bool lastHasNoNextMonth = true;
            if (DateTime.MaxValue.AddMonths(-1) > DateTimeUtils.StartOfMonth(dateTime))
            {
                dateTime = lastDate.Date.AddMonths(1);
                lastHasNoNextMonth = false;
            }

            // A jump larger than the window skips the gap; with 3 cells showing Jan to Mar and
            // parameter 5, appending starts at Apr + 2 = Jun, and all three old months are
            // removed, giving Jun to Aug.
            if (parameter > Columns * Rows)
                dateTime = dateTime.AddMonths(parameter - (Columns * Rows));

            if (parameter < 0) firstDate.DisplayPreviousMonthDays = false;
            // Inserting at index i with offset i + parameter keeps the order; parameter -2 before
            // Mar 2010 puts Jan at index 0 and Feb at index 1.
            for (int i = 0; i < -parameter; i++)
            {
                _items.Insert(i, new MultiCalendarMonthModel(defaultFirstDateTime.AddMonths(i + parameter), SelectedDates) { Culture = Culture, DisplayNextMonthDays = false, DisplayPreviousMonthDays = (i == 0) });
            }

            for (int i = 0; i < parameter && _items.Count != 0; i++)
                _items.RemoveAt(0);
            while (_items.Count < Rows * Columns && !lastHasNoNextMonth)
            {
                _items.Add(new MultiCalendarMonthModel(dateTime, SelectedDates) { Culture = Culture, DisplayNextMonthDays = false, DisplayPreviousMonthDays = false });
                if (DateTime.MaxValue.AddMonths(-1) < dateTime)
                    break;
                dateTime = dateTime.AddMonths(1);
            }
            while (_items.Count > Rows * Columns)
                _items.RemoveAt(_items.Count - 1);

            // Only the new edge months show adjacent-month days, and they are handed SelectedDates
            // again after their flags change.
            lastDate = _items[_items.Count - 1] as MultiCalendarMonthModel;
            lastDate.DisplayNextMonthDays = true;
            lastDate.UpdateNextAndPreviousSelections(SelectedDates);

            firstDate = _items[0] as MultiCalendarMonthModel;
            firstDate.DisplayPreviousMonthDays = true;
            firstDate.UpdateNextAndPreviousSelections(SelectedDates);
            UpdateTodayHighlight();

            if (_changeMonthCommand != null)
                ((DelegateCommand<int>)_changeMonthCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Disables paging back when the first month is January of year 1, and paging forward when
        /// the first month is the last month DateTime can hold; a parameter of 0 is always allowed.
        /// </summary>
        private bool CanChangeMonth(int parameter)
        {
            if (parameter < 0)
            {
                MultiCalendarMonthModel firstDate = _items[0] as MultiCalendarMonthModel;
                if (firstDate.Date.Year == 1 && firstDate.Date.Month == 1)
                    return false;
            }
            else if (parameter > 0)
            {
                MultiCalendarMonthModel firstDate = _items[0] as MultiCalendarMonthModel;
                if (firstDate.Date.Year == DateTime.MaxValue.Year && firstDate.Date.Month == DateTime.MaxValue.Month)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Works the same way as ChangeMonth but with year models and no adjacent-day flags;
        /// parameter -1 before 2008 inserts 2007 at the front.
        /// </summary>
        private void ChangeYear(int parameter)
        {
            MultiCalendarYearModel firstDate = _items[0] as MultiCalendarYearModel;
            DateTime defaultFirstDateTime = new DateTime(firstDate.Year, 1, 1);

            MultiCalendarYearModel lastDate = _items[_items.Count - 1] as MultiCalendarYearModel;
            DateTime dateTime = new DateTime(lastDate.Year, 1, 1);
            bool lastHasNoNextMonth = true;
            if (DateTime.MaxValue.AddYears(-1) > DateTimeUtils.StartOfMonth(dateTime))
            {
                dateTime = dateTime.AddYears(1);
                lastHasNoNextMonth = false;
            }

            if (parameter > Columns * Rows)
                dateTime = dateTime.AddYears(parameter - (Columns * Rows));

            for (int i = 0; i < -parameter; i++)
                _items.Insert(i, new MultiCalendarYearModel(defaultFirstDateTime.Year + (i + parameter)));

            for (int i = 0; i < parameter && _items.Count != 0; i++)
                _items.RemoveAt(0);
            while (_items.Count < Rows * Columns && !lastHasNoNextMonth)
            {
                _items.Add(new MultiCalendarYearModel(dateTime.Year));
                if (DateTime.MaxValue.AddYears(-1) < dateTime)
                    break;
                dateTime = dateTime.AddYears(1);
            }
            while (_items.Count > Rows * Columns)
                _items.RemoveAt(_items.Count - 1);
        }

        /// <summary>
        /// Routes the command to the page method for the current view, then refreshes the command's
        /// enabled state for the new window.
        /// </summary>
        private void ChangeItem(int parameter)
        {
            switch (ViewMode)
            {
                case MultiCalendarViewMode.Month:
                    ChangeMonth(parameter);
                    break;

                case MultiCalendarViewMode.Year:
                    ChangeYear(parameter);
                    break;
            }

            if (_changeItemCommand != null)
                ((DelegateCommand<int>)_changeItemCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Year view always allows paging, and any other view never does.
        /// </summary>
        private bool CanChangeItem(int parameter)
        {
            switch (ViewMode)
            {
                case MultiCalendarViewMode.Month:

                    return CanChangeMonth(parameter);

                case MultiCalendarViewMode.Year:

                    return true;

                default:

                    return false;
            }
        }

        #endregion

        #region Selecting with mouse

        # region Event Handlers

        /// <summary>
        /// Starts a mouse selection: a snapshot for undo is taken and redo is cleared. A press
        /// without Ctrl replaces the selection, and Shift (except in SingleDate mode) extends from
        /// the previous anchor. _selectionStart and _selectionEnd record the dragged range for the
        /// move handler.
        /// </summary>
        internal void OnDayButtonMouseDown(MultiCalendarDayButton button)
        {
            MultiCalendarDayModel day = button.Day;
            if (day != null)
            {
                SelectedDates.IsSelectionReversed = false;
                CreatePreviousSelection();
                _nextSelection = null;
                // _outOfRange decides whether the move handler passes the pre-press snapshot to
                // RemoveDateRange; it is true for a plain click and, in SingleRange mode with
                // Ctrl, true when the day is outside the current range.
                _outOfRange = !IsHoldingCtrl();
                if (SelectionMode == CalendarSelectionMode.SingleRange)
                {
                    if (!IsHoldingCtrl())
                        _outOfRange = true;
                    else
                        _outOfRange = !SelectedDates.IsInRange(day.Date, day.Date);
                }
                if (!IsHoldingCtrl())
                {
                    SelectedDates.IsClearTemporary = true;
                    SelectedDates.Clear();
                    SelectedDates.IsClearTemporary = false;
                    SelectedDate = day.Date.Date;
                }
                else if (SelectionMode != CalendarSelectionMode.SingleRange && !IsHoldingShift())
                    SelectedDates.IsSelectionReversed = day.IsSelected;
                DateTime startingDate = day.Date;
                if (IsHoldingShift() && SelectionMode != CalendarSelectionMode.SingleDate && _selectionStart != DateTime.MinValue)
                    startingDate = _selectionStart;
                SelectedDates.AddDateRange(startingDate, day.Date);
                _selectionStart = startingDate;
                _selectionEnd = day.Date;
            }
            // Releasing the button's own capture lets the other day buttons receive enter and move
            // events while the drag goes on.
            button.ReleaseMouseCapture();
            _isMouseDown = true;
        }

        internal void OnDayButtonMouseUp(MultiCalendarDayButton button)
        {
            MultiCalendarDayModel day = button.Day;
            if (day != null)
            {
                FinalizeSelection();
            }
            _isMouseDown = false;
        }

        internal void OnDayButtonMouseEnter(MultiCalendarDayButton button)
        {
            OnDayButtomMouseMove(button);
        }

        /// <summary>
        /// Updates the dragged range to end at the day under the mouse. Example with start Mar 5,
        /// end Mar 10: moving to Mar 8 removes Mar 9 to Mar 10; moving to Mar 12 adds Mar 10 to Mar
        /// 12; moving to Mar 2 removes Mar 5 to Mar 10 and adds Mar 5 back to Mar 2.
        /// </summary>
        internal void OnDayButtomMouseMove(MultiCalendarDayButton button)
        {
            if (_isMouseDown)
            {
                MultiCalendarDayModel day = button.Day;
                if (day != null)
                {
                    if (SelectionMode == CalendarSelectionMode.SingleDate)
                    {
                        SelectedDates.AddDateRange(day.Date, day.Date);
                    }
                    else
                    {
                        DateTime first = _selectionStart;
                        DateTime last = _selectionEnd;
                        int direction = 1;
                        // For a backward drag the bounds are swapped and direction becomes -1, so
                        // day + direction is always the first day past the cursor on the side that
                        // is being dropped.
                        if (first > last) // reversed
                        {
                            DateTime temp = first;
                            first = last;
                            last = temp;
                            direction = -1;
                        }
                        if (first <= day.Date && day.Date <= last)
                        {
                            if (!_selectionEnd.Date.Equals(day.Date.Date))
                            {
                                SelectedDates.RemoveDateRange(day.Date.AddDays(direction), _selectionEnd, _outOfRange ? null : _previousSelection);
                            }
                        }
                        else if ((direction == 1 && day.Date < first) || (direction == -1 && day.Date > last))
                        {
                            SelectedDates.RemoveDateRange(first, last, _outOfRange ? null : _previousSelection);
                            SelectedDates.AddDateRange(_selectionStart, day.Date);
                        }
                        else
                        {
                            SelectedDates.AddDateRange(_selectionEnd, day.Date);
                        }
                        SelectedDates.IsClearTemporary = false;
                        _selectionEnd = day.Date;
                    }
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Holds exactly one level of undo; each new edit overwrites it.
        /// </summary>
        void CreatePreviousSelection()
        {
            _previousSelection = Clone(SelectedDates);
        }

        /// <summary>
        /// The copy uses MultipleRange, set before the adds, so any set of dates can be stored
        /// whatever mode the source uses.
        /// </summary>
        static MultiCalendarDateCollection Clone(MultiCalendarDateCollection collection)
        {
            var dates = new MultiCalendarDateCollection();
            dates.SelectionMode = CalendarSelectionMode.MultipleRange;
            foreach (var date in collection)
                dates.Add(date);
            return dates;
        }

        bool IsHoldingShift()
        {
            return (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        }

        bool IsHoldingCtrl()
        {
            return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        }

        #endregion

        #endregion

        #region Old selections handling

        /// <summary>
        /// Escape only acts during a drag; it restores the snapshot taken at the press.
        /// </summary>
        void CancelDrag()
        {
            if (_isMouseDown)
            {
                UndoSelection();
                _isMouseDown = false;
            }
        }

        /// <summary>
        /// Current dates go to the redo slot, the snapshot is restored date by date, and the undo
        /// slot is emptied, so a second Ctrl+Z does nothing until a new edit or a redo.
        /// </summary>
        void UndoSelection()
        {
            if (_previousSelection != null)
            {
                _nextSelection = Clone(SelectedDates);
                SelectedDates.Clear();
                foreach (var date in _previousSelection)
                    SelectedDates.Add(date);
                _previousSelection = null;
            }
        }

        /// <summary>
        /// The mirror of UndoSelection: the current dates become the undo snapshot and the redo
        /// slot is emptied.
        /// </summary>
        void RedoSelection()
        {
            if (_nextSelection != null)
            {
                _previousSelection = Clone(SelectedDates);
                SelectedDates.Clear();
                foreach (var date in _nextSelection)
                    SelectedDates.Add(date);
                _nextSelection = null;
            }
        }

        /// <summary>
        /// Sets the today flag to the current IsTodayHighlighted value instead of only setting it
        /// to true, so turning the property off clears the mark; in Year view GetMonth returns null
        /// and nothing happens.
        /// </summary>
        void UpdateTodayHighlight()
        {
            DateTime today = DateTime.Now;
            MultiCalendarMonthModel model = GetMonth(today);
            if (model != null)
            {
                MultiCalendarDayModel day = model.GetDay(today);
                if (day != null)
                    day.IsHighlightedAsToday = IsTodayHighlighted;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// _isMouseDown is true from a day-button press until a release, Escape, undo or redo, and
        /// it gates both drag tracking and mouse capture.
        /// </summary>
        bool _isMouseDown;
        bool _settingSelectedDateInternal;
        /// <summary>
        /// _selectionStart is the drag anchor, which Shift-clicks reuse; _selectionEnd is the last
        /// day reached, and it comes before the anchor in a backward drag.
        /// </summary>
        DateTime _selectionStart, _selectionEnd;
        /// <summary>
        /// One-level undo and redo snapshots; either is null when there is nothing to restore.
        /// </summary>
        MultiCalendarDateCollection _previousSelection, _nextSelection;
        bool _outOfRange;

        #endregion

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Fields (private)

        /// <summary>
        /// Null until SetupItemGrid finds it in the template; every use checks for null first.
        /// </summary>
        FixedCellSizeGrid _itemGrid;

        #endregion
    }
}
