/*
 * Turns each item of a bound list into a point on two chart axes, keeps one cached
 * CartesianDataPoint slot per item, and drives selection, highlighting and legend entries for
 * those points. Changes to the list, to a bound point value or to visibility end in Rebuild, which
 * raises RebuildAll for the owning chart. AnalyseSeries scans every item to set auto-scaled axis
 * ranges, and BuildChart may first compute a sampled index window before calling the derived
 * BuildChartCore. Derived series are expected to fetch a cached point with GetDataPoint, create
 * one when it returns null, and register it with PrepareDataPoint at the item's index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Charting
{
  /// <summary>
  /// Derived classes draw the series in BuildChartCore; this base keeps _dataPointMap aligned
  /// index-for-index with ItemsSource so the point for item i is always at slot i, or null until a
  /// derived series prepares it.
  /// </summary>
  public abstract class DataSeries : Control, INotifyPropertyChanged
  {
    #region Properties and Fields

    #region LegendIconTemplate

    public static readonly DependencyProperty LegendIconTemplateProperty = DependencyProperty.Register("LegendIconTemplate", typeof(DataTemplate), typeof(DataSeries), new PropertyMetadata(OnLegendIconTemplateChanged));
    private static void OnLegendIconTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnLegendIconTemplateChanged();
    }
    private void OnLegendIconTemplateChanged()
    {
      // A new icon template changes the legend entry, so listeners are told to fetch LegendItems
      // again.
      OnLegendItemsChanged();
    }

    #endregion

    public virtual IList<LegendItem> LegendItems
    {
      get
      {
        // A fresh single-entry list is built on every read, so the entry always reflects the
        // current Title, icon template and SeriesBrush.
        IList<LegendItem> result = new List<LegendItem>();
        LegendItem item = new LegendItem(this.Title, this.LegendIconTemplate, this.SeriesBrush, this);
        result.Add(item);
        return result;
      }
    }

    public DataTemplate LegendIconTemplate
    {
      get
      {
        return (DataTemplate)GetValue(LegendIconTemplateProperty);
      }
      set
      {
        SetValue(LegendIconTemplateProperty, value);
      }
    }

    #region ItemsSource

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(DataSeries), new PropertyMetadata(OnItemsSourceChanged));
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnItemsSourceChanged(e);
    }
    private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
    {
      // Cached points belong to the old list, so the selection is dropped before the map is
      // replaced.
      SelectedDataPoint = null;

      // The map gets one null slot per new item; slots are filled later by PrepareDataPoint as the
      // chart is built.
      _dataPointMap = new List<CartesianDataPoint>();
      if (e.NewValue != null)
      {
        for (int i = 0; i < (e.NewValue as IList).Count; i++)
        {
          _dataPointMap.Add(null);
        }
      }

      // Replacing an existing list unhooks the old collection's handler and only rebuilds; the
      // first assignment takes the branch below.
      if (e.OldValue != null)
      {
        INotifyCollectionChanged c = e.OldValue as INotifyCollectionChanged;
        if (c != null)
        {
          c.CollectionChanged -= new NotifyCollectionChangedEventHandler(ItemsSource_CollectionChanged);
        }
        Rebuild();
      }
      else
      {
        // First assignment scales the axes from the data before anything is drawn, but only once
        // both axes and the canvas are attached does it rebuild.
        if (ItemsSource.Count > 0)
        {
          AnalyseSeries();
        }

        if (Canvas != null && XAxis != null && YAxis != null)
        {
          Rebuild();
          // if we don't do this, xaxis labels won't reflow properly
          XAxis.OnPositionsChanged();
          OnLegendItemsChanged();
        }
      }

      //listen to collection changes
      INotifyCollectionChanged notifyCollectionChanged = ItemsSource as INotifyCollectionChanged;
      // Subscribing after the old handler is removed means the series listens to exactly one
      // collection at a time.
      if (notifyCollectionChanged != null)
      {
        notifyCollectionChanged.CollectionChanged += new NotifyCollectionChangedEventHandler(ItemsSource_CollectionChanged);
      }
    }

    public IList ItemsSource
    {
      get
      {
        return (IList)GetValue(ItemsSourceProperty);
      }
      set
      {
        SetValue(ItemsSourceProperty, value);
      }
    }

    /// <summary>
    /// Keeps _dataPointMap the same length and order as ItemsSource as the collection changes, then
    /// rebuilds.
    /// </summary>
    private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        // Removing at the same starting index each time works because every removal shifts the
        // next removed slot into that index; removing 3 items from index 2 removes slot 2 three
        // times.
        for (int i = 0; i < e.OldItems.Count; i++)
        {
          // A removed point that is the selected one must not stay selected after it leaves the
          // series.
          if (_dataPointMap[e.OldStartingIndex] == SelectedDataPoint)
          {
            SelectedDataPoint = null;
          }
          _dataPointMap.RemoveAt(e.OldStartingIndex);
        }
      }
      else if (e.Action == NotifyCollectionChangedAction.Add)
      {
        for (int i = 0; i < e.NewItems.Count; i++)
        {
          // Inserting nulls at the same index keeps the new slots in order; they are filled when
          // the chart is rebuilt.
          _dataPointMap.Insert(e.NewStartingIndex, null);
        }
      }
      else if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        // A reset gives no item details, so the whole map is rebuilt empty from the current count.
        _dataPointMap = new List<CartesianDataPoint>();
        for (int i = 0; i < ItemsSource.Count; i++)
        {
          _dataPointMap.Add(null);
        }
        SelectedDataPoint = null;
      }

      Rebuild();
    }
    #endregion

    internal event EventHandler RebuildAll;

    /// <summary>
    /// Rebuilding is left to RebuildAll subscribers; with none attached this does nothing.
    /// </summary>
    protected internal void Rebuild()
    {
      if (RebuildAll != null)
      {
        RebuildAll(this, new EventArgs());
      }
    }

    /// <summary>
    /// Scans every item once to find the data range and sets auto-scaled axis minimums and maximums
    /// from it; LargestDataIndex and SmallestDataIndex end as -1 when there are no items.
    /// </summary>
    internal virtual void AnalyseSeries()
    {
      LargestDataIndex = -1;
      SmallestDataIndex = -1;

      if (ItemsSource != null && ItemsSource.Count > 0)
      {
        if (XAxis != null || YAxis != null)
        {
          IAxisValueConverter xConverter = XAxis != null ? XAxis.ValueConverter : null;
          IAxisValueConverter yConverter = YAxis != null ? YAxis.ValueConverter : null;

          bool hasValueConverter = (xConverter != null || yConverter != null);

          double minXValue = double.MaxValue;
          double maxXValue = double.MinValue;
          double minYValue = double.MaxValue;
          double maxYValue = double.MinValue;
          int index = 0;
          foreach (object o in ItemsSource)
          {
            // Converters are applied only when an axis has one, otherwise raw logical points are
            // used.
            Point p = hasValueConverter ? GetPoint(o, xConverter, yConverter, index) : GetPoint(o, index);
            if (ReverseAxes)
            {
              p = new Point(p.Y, p.X);
            }

            minXValue = Math.Min(p.X, minXValue);
            maxXValue = Math.Max(p.X, maxXValue);

            // Strict comparisons keep the first item when several share the smallest or largest
            // value.
            if (p.Y < minYValue)
            {
              minYValue = p.Y;
              SmallestDataIndex = index;
            }
            if (p.Y > maxYValue)
            {
              maxYValue = p.Y;
              LargestDataIndex = index;
            }
            index++;
          }

          // After the optional swap p.Y always holds the value and p.X the item position, so the
          // variable named xAxis receives the value range and yAxis the position range.
          ChartAxis xAxis = ReverseAxes ? XAxis : YAxis;
          ChartAxis yAxis = ReverseAxes ? YAxis : XAxis;

          // The first series in the chart sets the auto ranges outright; every later series can
          // only widen them, so the first series must be analysed before the others.
          if (Series[0] == this)
          {
            if (yAxis != null && yAxis.IsAuto)
            {
              yAxis.Minimum = Math.Round(minXValue);
              yAxis.Maximum = Math.Round(maxXValue);
            }
            if (xAxis != null && xAxis.IsAuto)
            {
              // For non-negative data the bump makes Floor(min)-1 no lower than zero, so the
              // minimum becomes 0; values 3..17 give an axis of 0..18, while -5.2..10 gives
              // -7..11.
              if (minYValue >= 0)
              {
                minYValue++;
              }

              xAxis.Minimum = Math.Min(0, Math.Floor(minYValue) - 1);
              xAxis.Maximum = Math.Round(maxYValue) + 1;
            }
          }
          else
          {
            if (yAxis != null && yAxis.IsAuto)
            {
              yAxis.Minimum = Math.Min(yAxis.Minimum, Math.Round(minXValue));
              yAxis.Maximum = Math.Max(yAxis.Maximum, Math.Round(maxXValue));
            }
            if (xAxis != null && xAxis.IsAuto)
            {
              if (minYValue >= 0)
              {
                minYValue++;
              }

              xAxis.Minimum = Math.Min(xAxis.Minimum, Math.Min(0, Math.Floor(minYValue) - 1));
              xAxis.Maximum = Math.Max(xAxis.Maximum, Math.Round(maxYValue) + 1);
            }
          }
        }
      }
    }

    /// <summary>
    /// Derived series that plot values horizontally return true so item positions and values trade
    /// axes.
    /// </summary>
    internal virtual bool ReverseAxes
    {
      get 
      {
        return false;
      }
    }

    /// <summary>
    /// Prefers the logical point cached on a prepared data point, falls back to computing it from
    /// the item, and returns (0,0) when the index is out of range for both.
    /// </summary>
    internal Point GetPoint(int index)
    {
      Point? p = null;
      if (DataPoints != null && index < DataPoints.Count)
      {
        CartesianDataPoint dataPoint = DataPoints[index];
        if (dataPoint != null)
        {
          p = dataPoint.LogicalPoint;
        }
      }

      if (ItemsSource != null && index < ItemsSource.Count && p == null)
      {
        p = GetPoint(ItemsSource[index], index);
      }
      if (p.HasValue)
      {
        return p.Value;
      }
      return new Point();
    }

    /// <summary>
    /// Point items are returned as they are, without axis conversion; other items are wrapped in a
    /// temporary data point that is never stored in the map.
    /// </summary>
    internal Point GetPoint(object data, int index = -1)
    {
      Point result = new Point();
      if (data is Point)
      {
        result = (Point)data;
      }
      else
      {
        CartesianDataPoint dataPoint = new CartesianDataPoint();
        dataPoint.DataContext = data;
        result = GetPoint(dataPoint, ReverseAxes, index);
      }

      return result;
    }

    /// <summary>
    /// Like the one-argument overload, but Point items are moved onto the plot through each axis
    /// converter that is present.
    /// </summary>
    internal Point GetPoint(object data, IAxisValueConverter xConverter, IAxisValueConverter yConverter, int index = -1)
    {
      Point result = new Point();
      if (data is Point)
      {
        result = (Point)data;
        if (xConverter != null)
        {
          result.X = xConverter.GetAxisPlotPosition(result.X);
        }
        if (yConverter != null)
        {
          result.Y = yConverter.GetAxisPlotPosition(result.Y);
        }
      }
      else
      {
        CartesianDataPoint dataPoint = new CartesianDataPoint();
        dataPoint.DataContext = data;
        result = GetPoint(dataPoint, ReverseAxes, index);
      }

      return result;
    }

    #region Title

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(DataSeries), new PropertyMetadata(OnTitleChanged));
    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnTitleChanged();
    }
    /// <summary>
    /// A new title changes the legend entry text, so legend listeners are notified.
    /// </summary>
    private void OnTitleChanged()
    {
      OnLegendItemsChanged();
    }
    public string Title
    {
      get
      {
        return (string)GetValue(TitleProperty);
      }
      set
      {
        SetValue(TitleProperty, value);
      }
    }

    #endregion

    #region YAxisTitle

    public static readonly DependencyProperty YAxisTitleProperty = DependencyProperty.Register("YAxisTitle", typeof(string), typeof(DataSeries), new PropertyMetadata(OnYAxisTitleChanged));
    private static void OnYAxisTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnYAxisTitleChanged();
    }

    internal event EventHandler YAxisTitleChanged;

    /// <summary>
    /// Only raises YAxisTitleChanged; the title itself is read by whoever handles the event.
    /// </summary>
    private void OnYAxisTitleChanged()
    {
      if (YAxisTitleChanged != null)
      {
        YAxisTitleChanged(this, new EventArgs());
      }
    }
    public string YAxisTitle
    {
      get
      {
        return (string)GetValue(YAxisTitleProperty);
      }
      set
      {
        SetValue(YAxisTitleProperty, value);
      }
    }
    #endregion

    #region SelectionMode

    public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(DataPointSelectionMode), typeof(DataSeries), new PropertyMetadata(DataPointSelectionMode.Single, OnSelectionModeChanged));
    private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnSelectionModeChanged();
    }
    /// <summary>
    /// Switching mode deselects every tracked point so no selection made under the old rules
    /// survives.
    /// </summary>
    private void OnSelectionModeChanged()
    {
      foreach (DataPoint dp in _selectedDataPoints)
      {
        dp.SetIsSelected(false);
      }
      _selectedDataPoints.Clear();
      SelectedDataPoint = null;
    }
    public DataPointSelectionMode SelectionMode
    {
      get
      {
        return (DataPointSelectionMode)GetValue(SelectionModeProperty);
      }
      set
      {
        SetValue(SelectionModeProperty, value);
      }
    }
    #endregion

    #region HighlightMode

    public static readonly DependencyProperty HighlightModeProperty = DependencyProperty.Register("HighlightMode", typeof(DataPointHighlightMode), typeof(DataSeries), new PropertyMetadata(DataPointHighlightMode.MouseOver, OnHighlightModeChanged));
    private static void OnHighlightModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnHighlightModeChanged(e);
    }
    /// <summary>
    /// Only changes to or from None toggle CanHighlight on the points; moving between two other
    /// modes leaves them as they are.
    /// </summary>
    private void OnHighlightModeChanged(DependencyPropertyChangedEventArgs e)
    {
      DataPointHighlightMode oldMode = (DataPointHighlightMode)e.OldValue;

      if (oldMode == DataPointHighlightMode.None)
      {
        foreach (CartesianDataPoint dataPoint in _dataPointMap)
        {
          if (dataPoint != null)
          {
            dataPoint.CanHighlight = true;
          }
        }
      }
      else if (HighlightMode == DataPointHighlightMode.None)
      {
        foreach (CartesianDataPoint dataPoint in _dataPointMap)
        {
          if (dataPoint != null)
          {
            dataPoint.CanHighlight = false;
          }
        }
      }
    }

    private bool CanHighlight
    {
      get
      {
        return (HighlightMode != DataPointHighlightMode.None);
      }
    }
    public DataPointHighlightMode HighlightMode
    {
      get
      {
        return (DataPointHighlightMode)GetValue(HighlightModeProperty);
      }
      set
      {
        SetValue(HighlightModeProperty, value);
      }
    }
    #endregion

    #region SeriesBrush

    public static readonly DependencyProperty SeriesBrushProperty = DependencyProperty.Register("SeriesBrush", typeof(Brush), typeof(DataSeries), new PropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 40, 97, 169)), OnSeriesBrushChanged));
    private static void OnSeriesBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as DataSeries).OnSeriesBrushChanged();
    }
    private void OnSeriesBrushChanged()
    {
    }
    public Brush SeriesBrush
    {
      get
      {
        return (Brush)GetValue(SeriesBrushProperty);
      }
      set
      {
        SetValue(SeriesBrushProperty, value);
      }
    }
    #endregion

    #endregion

    public event EventHandler LegendItemsChanged;
    /// <summary>
    /// Raised when the title or icon template changes so a legend can read LegendItems again.
    /// </summary>
    protected void OnLegendItemsChanged()
    {
      if (LegendItemsChanged != null)
      {
        LegendItemsChanged(this, new EventArgs());
      }
    }

    private Canvas _canvas;
    /// <summary>
    /// The drawing surface; ConvertLogicalToPhysicalPoint reads its actual size, so it must be set
    /// before points are converted.
    /// </summary>
    protected internal Canvas Canvas 
    { 
      get
      {
        return _canvas;
      }
      internal set
      {
        _canvas = value;
      }
    }

    protected internal ObservableCollection<DataSeries> Series { get; private set; }

    /// <summary>
    /// Gives the series the chart's shared list of series, which AnalyseSeries checks to tell
    /// whether this series sets or widens the auto ranges.
    /// </summary>
    internal void SetSeries(ObservableCollection<DataSeries> series)
    {
      Series = series;
    }

    private ChartAxis _xAxis;
    public ChartAxis XAxis 
    {
      get { return _xAxis; }
      internal set
      {
        // The range is analysed only when both axes are attached, there is data, and the new axis
        // has Minimum equal to Maximum, meaning it has not yet been scaled.
        if (_xAxis != value)
        {
          _xAxis = value;

          if (XAxis != null && YAxis != null && XAxis.Minimum == XAxis.Maximum && ItemsSource != null && ItemsSource.Count > 0)
          {
            AnalyseSeries();
          }
          OnXAxisChanged();
        }
      }
    }

    internal virtual void OnXAxisChanged()
    {
    }

    private ChartAxis _yAxis;
    public ChartAxis YAxis 
    {
      get { return _yAxis; }
      internal set
      {
        if (_yAxis != value)
        {
          _yAxis = value;

          // Same rule as the X axis setter: scale only when both axes are present, data exists and
          // this axis range is still collapsed.
          if (YAxis != null && XAxis != null && YAxis.Minimum == YAxis.Maximum && ItemsSource != null && ItemsSource.Count > 0)
          {
            AnalyseSeries();
          }

          OnYAxisChanged();
        }
      }
    }

    internal virtual void OnYAxisChanged()
    {
    }

    protected virtual bool SupportsDataSampling
    {
      get { return false; }
    }

    /// <summary>
    /// Nothing is built for an empty or missing list or while the series is not visible; a later
    /// visibility change triggers a rebuild through LayoutUpdated.
    /// </summary>
    internal virtual void BuildChart()
    {
      if (ItemsSource != null && ItemsSource.Count > 0 && this.Visibility == Visibility.Visible)
      {
        if (SupportsDataSampling)
        {
          // Sampling fields are set before BuildChartCore so the derived series can read
          // MinimumIndex, MaximumIndex and IndexStep while drawing.
          SetOptimisationProperties();
        }
        BuildChartCore();
      }
    }

    protected abstract void BuildChartCore();

    private Visibility _previousVisibility;
    public DataSeries()
    {
      _previousVisibility = this.Visibility;

      this.LayoutUpdated += new EventHandler(DataSeries_LayoutUpdated);
    }

    /// <summary>
    /// BuildChart skips hidden series, so a change of visibility is the cue to rebuild and draw or
    /// clear the series.
    /// </summary>
    void DataSeries_LayoutUpdated(object sender, EventArgs e)
    {
      if (Visibility != _previousVisibility)
      {
        Rebuild();
        _previousVisibility = this.Visibility;
      }
    }

    #region Logical/Physical translation

    /// <summary>
    /// Finds the index window whose X values fall inside the axis's actual range and picks a step
    /// so that roughly 400 items or fewer are drawn within it.
    /// </summary>
    private void SetOptimisationProperties()
    {
      if (ItemsSource != null && ItemsSource.Count > 0)
      {
        // While this flag is set, non-numeric bound X values without a converter come back as NaN,
        // which makes the searches below fall back to the full range.
        _optimising = true;
        MinimumIndex = CalculateMinimumIndex(0, ItemsSource.Count - 1);
        MaximumIndex = CalculateMaximumIndex(0, ItemsSource.Count - 1);

        IndexStep = 1;
        if ((MaximumIndex - MinimumIndex) > 400)
        {
          // For 1000 items all in view the range is 999, 999/400 is 2, and AdjustIndexStep keeps
          // 2, so every second item is drawn.
          IndexStep = Math.Max(1, (MaximumIndex - MinimumIndex) / 400);
          IndexStep = AdjustIndexStep(IndexStep);
        }

        // Both ends are aligned to multiples of the step and the top is pushed one step further,
        // clamped to the list; with step 2 and range 0..999, 0 stays and 999 becomes Min(999,
        // 1000) = 999.
        MinimumIndex = Math.Max(0, MinimumIndex - (MinimumIndex % IndexStep));
        MaximumIndex = Math.Min(ItemsSource.Count - 1, MaximumIndex - (MaximumIndex % IndexStep) + IndexStep);

        _optimising = false;
      }
    }

    /// <summary>
    /// Rounds the step up to a power of two by counting halvings until the value is 1 or less: 5
    /// goes 2.5, 1.25, 0.625 and gives 8, while 4 gives 4 and 1 gives 1.
    /// </summary>
    private int AdjustIndexStep(int indexStep)
    {
      double d = indexStep;
      int i = 0;
      while (d > 1)
      {
        d /= 2;
        i++;
      }

      return (int)Math.Pow(2, i);
    }

    /// <summary>
    /// Binary search for the lowest index whose X reaches the axis's actual minimum, relying on X
    /// values rising with the index.
    /// </summary>
    private int CalculateMinimumIndex(int startIndex, int endIndex)
    {
      if ((endIndex - startIndex) < 2)
      {
        return startIndex;
      }
      int mid = (int)Math.Round((startIndex + endIndex) / 2.0);

      double data = GetData(mid);

      // Equals, unlike ==, treats NaN as equal to NaN, so a value that cannot be placed cancels
      // the search and starts the window at 0.
      if (data.Equals(double.NaN))
      {
        return 0;
      }
      if (data >= XAxis.ActualMinimum)
      {
        return CalculateMinimumIndex(startIndex, mid);
      }
      return CalculateMinimumIndex(mid, endIndex);
    }

    /// <summary>
    /// Mirror of CalculateMinimumIndex, searching for the highest index whose X is still within the
    /// axis's actual maximum; NaN falls back to the last index.
    /// </summary>
    private int CalculateMaximumIndex(int startIndex, int endIndex)
    {
      if ((endIndex - startIndex) < 2)
      {
        return endIndex;
      }
      int mid = (int)Math.Round((startIndex + endIndex) / 2.0);

      double data = GetData(mid);
      if (data.Equals(double.NaN))
      {
        return ItemsSource.Count - 1;
      }
      if (data <= XAxis.ActualMaximum)
      {
        return CalculateMaximumIndex(mid, endIndex);
      }
      return CalculateMaximumIndex(startIndex, mid);
    }

    /// <summary>
    /// Computes an item's logical X through a throwaway data point, with axes not reversed, so the
    /// map is untouched.
    /// </summary>
    private double GetData(int index)
    {
      CartesianDataPoint dataPoint = new CartesianDataPoint();
      dataPoint.DataContext = ItemsSource[index];
      return GetPoint(dataPoint, index).X;
    }

    /// <summary>
    /// Indexes of the items with the largest and smallest values found by the last AnalyseSeries,
    /// or -1 when it found none.
    /// </summary>
    internal int LargestDataIndex { get; set; }
    internal int SmallestDataIndex { get; set; }

    /// <summary>
    /// The sampled window and stride set by SetOptimisationProperties; they keep their last values
    /// when sampling is not supported or there is no data.
    /// </summary>
    protected int MinimumIndex { get; private set; }
    protected int MaximumIndex { get; private set; }
    protected int IndexStep { get; private set; }

    public Point ConvertLogicalToPhysicalPoint(Point point)
    {
      if (XAxis == null || YAxis == null) return new Point();

      double x = XAxis.ConvertLogicalToPhysical(point.X, Canvas.ActualWidth);
      // Canvas Y grows downward, so the physical height is subtracted to put larger values higher
      // on screen.
      double y = Canvas.ActualHeight - YAxis.ConvertLogicalToPhysical(point.Y, Canvas.ActualHeight);

      // Infinite results, possible when an axis range is zero wide, are drawn at 0 instead.
      return new Point(double.IsInfinity(x) ? 0 : x, double.IsInfinity(y) ? 0 : y);
    }
    #endregion

    #region Bindings

    public Binding XBinding { get; set; }
    public Binding YBinding { get; set; }

    #endregion

    #region Data Point Management

    private bool _optimising;
    private CartesianDataPoint _highlightedDataPoint;
    private CartesianDataPoint _selectedDataPoint;

    /// <summary>
    /// A new read-only view over the live map on each read; entries are null for items no derived
    /// series has prepared.
    /// </summary>
    public ReadOnlyCollection<CartesianDataPoint> DataPoints
    {
      get
      {
        return new ReadOnlyCollection<CartesianDataPoint>(_dataPointMap);
      }
    }

    /// <summary>
    /// Only acts in ClosestXValue mode; walks the points in order and stops as soon as the distance
    /// starts growing, relying on X rising with the index.
    /// </summary>
    internal void HighlightClosestDataPoint(double logicalX)
    {
      if (HighlightMode == DataPointHighlightMode.ClosestXValue)
      {
        if (_highlightedDataPoint != null)
        {
          _highlightedDataPoint.IsHighlighted = false;
        }

        double smallestDelta = double.MaxValue;
        foreach (CartesianDataPoint dataPoint in _dataPointMap)
        {
          if (dataPoint == null)
          {
            continue;
          }
          double x = dataPoint.LogicalPoint.X;
          double delta = Math.Abs(logicalX - x);

          // Equal distances keep going, so the later of two equally close points wins; for X
          // values 0, 1, 2 and logicalX 1.4 the distances are 1.4, 0.4, 0.6 and the point at 1 is
          // highlighted.
          if (delta > smallestDelta)
          {
            break;
          }
          smallestDelta = delta;
          _highlightedDataPoint = dataPoint;
        }

        if (_highlightedDataPoint != null)
        {
          _highlightedDataPoint.IsHighlighted = true;
        }
      }
    }

    internal void UnHighlightDataPoints()
    {
      if (_highlightedDataPoint != null)
      {
        _highlightedDataPoint.IsHighlighted = false;
      }
    }

    /// <summary>
    /// Returns the cached point for this slot only if it still holds the same item object; null
    /// tells the caller to create a new one.
    /// </summary>
    protected CartesianDataPoint GetDataPoint(object o, int index)
    {
      CartesianDataPoint result = null;
      if (index < _dataPointMap.Count && _dataPointMap[index] != null && _dataPointMap[index].DataContext == o)
      {
        result = _dataPointMap[index];
      }

      if (result != null)
      {
        // Handlers are detached here so that PrepareDataPoint, which attaches them again, never
        // leaves a point subscribed twice.
        result.XObjectChanged -= new EventHandler(DataPoint_XObjectChanged);
        result.YObjectChanged -= new EventHandler(DataPoint_YObjectChanged);
        result.IsSelectedChangeRequested -= new EventHandler<DataPoint.SelectionChangeRequestArgs>(DataPoint_IsSelectedChangeRequested);
      }

      return result;
    }

    public CartesianDataPoint SelectedDataPoint
    {
      get
      {
        return _selectedDataPoint;
      }
      // Setting the same point again raises nothing, so PropertyChanged and
      // SelectedDataPointChanged fire only on a real change.
      private set
      {
        if (_selectedDataPoint != value)
        {
          _selectedDataPoint = value;
          OnPropertyChanged("SelectedDataPoint");
          OnSelectedDataPointChanged();
        }
      }
    }

    private ObservableCollection<CartesianDataPoint> _selectedDataPoints = new ObservableCollection<CartesianDataPoint>();
    private ObservableCollection<CartesianDataPoint> SelectedDataPoints
    {
      get
      {
        return _selectedDataPoints;
      }
    }

    private void OnSelectedDataPointChanged()
    {
      if (SelectedDataPointChanged != null)
      {
        SelectedDataPointChanged(this, new SelectedDataPointChangedEventArgs());
      }
    }

    public event EventHandler<SelectedDataPointChangedEventArgs> SelectedDataPointChanged;

    /// <summary>
    /// Hooks a point into selection and value-change handling and stores it in the map; index must
    /// already exist in the map, which ItemsSource changes guarantee.
    /// </summary>
    protected void PrepareDataPoint(CartesianDataPoint dataPoint, int index)
    {
      AttachSelectionHandler(dataPoint);
      AttachDataListeners(dataPoint);
      _dataPointMap[index] = dataPoint;
      dataPoint.CanHighlight = CanHighlight;
    }

    private IList<CartesianDataPoint> _dataPointMap = new List<CartesianDataPoint>();

    private void AttachDataListeners(CartesianDataPoint dataPoint)
    {
      dataPoint.XObjectChanged += new EventHandler(DataPoint_XObjectChanged);
      dataPoint.YObjectChanged += new EventHandler(DataPoint_YObjectChanged);
    }

    /// <summary>
    /// A bound Y value changed, so the point's logical position is recomputed before the whole
    /// chart is rebuilt.
    /// </summary>
    private void DataPoint_YObjectChanged(object sender, EventArgs e)
    {
      UpdateLogicalPoint(sender as CartesianDataPoint);
      Rebuild();
    }

    void DataPoint_XObjectChanged(object sender, EventArgs e)
    {
      UpdateLogicalPoint(sender as CartesianDataPoint);
      Rebuild();
    }

    /// <summary>
    /// Numeric values are converted to double before asking the axis for a position; other values
    /// are passed as objects for the axis to place.
    /// </summary>
    private void UpdateLogicalPoint(CartesianDataPoint dataPoint)
    {
      double x = 0;
      double y = 0;
      if (NumericalUtils.IsPrimitiveNumerical(dataPoint.XObject))
      {
        x = XAxis.GetLogicalPosition(NumericalUtils.ConvertToDouble(dataPoint.XObject));
      }
      else
      {
        x = XAxis.GetLogicalPosition(dataPoint.XObject);
      }
      if (NumericalUtils.IsPrimitiveNumerical(dataPoint.YObject))
      {
        y = YAxis.GetLogicalPosition(NumericalUtils.ConvertToDouble(dataPoint.YObject));
      }
      else
      {
        y = YAxis.GetLogicalPosition(dataPoint.YObject);
      }
      dataPoint.LogicalPoint = new Point(x, y);
    }

    private void AttachSelectionHandler(CartesianDataPoint dataPoint)
    {
      // Removing before adding ensures the handler is attached exactly once, even if the point was
      // prepared before.
      dataPoint.IsSelectedChangeRequested -= new EventHandler<DataPoint.SelectionChangeRequestArgs>(DataPoint_IsSelectedChangeRequested);
      dataPoint.IsSelectedChangeRequested += new EventHandler<DataPoint.SelectionChangeRequestArgs>(DataPoint_IsSelectedChangeRequested);
    }

    private void DataPoint_IsSelectedChangeRequested(object sender, DataPoint.SelectionChangeRequestArgs e)
    {
      CartesianDataPoint dataPoint = sender as CartesianDataPoint;
      switch (SelectionMode)
      {
        // Single mode clears the previous selection first, then applies the request to the clicked
        // point, leaving at most one point selected.
        case DataPointSelectionMode.Single:
          if (SelectedDataPoint != null)
          {
            SelectedDataPoint.SetIsSelected(false);
          }
          dataPoint.SetIsSelected(e.RequestedSelection);
          SelectedDataPoint = dataPoint.IsSelected ? dataPoint : null;

          if (dataPoint.IsSelected)
          {
            SelectedDataPoints.Add(dataPoint);
          }
          else
          {
            SelectedDataPoints.Remove(dataPoint);
          }
          break;
        // All mode applies the request to every point in the series; SelectedDataPoint reports the
        // clicked one.
        case DataPointSelectionMode.All:
          foreach (CartesianDataPoint cartesianDataPoint in _dataPointMap)
          {
            if (cartesianDataPoint == null)
            {
              continue;
            }
            cartesianDataPoint.SetIsSelected(e.RequestedSelection);
            if (cartesianDataPoint.IsSelected)
            {
              SelectedDataPoints.Add(cartesianDataPoint);
            }
            else
            {
              SelectedDataPoints.Remove(cartesianDataPoint);
            }
          }
          SelectedDataPoint = dataPoint.IsSelected ? dataPoint : null;
          break;
        case DataPointSelectionMode.Multiple:
          dataPoint.SetIsSelected(e.RequestedSelection);
          if (dataPoint.IsSelected)
          {
            SelectedDataPoints.Add(dataPoint);
            SelectedDataPoint = dataPoint;
          }
          else
          {
            SelectedDataPoints.Remove(dataPoint);
            // When the current point is deselected in Multiple mode, the earliest remaining
            // selected point becomes SelectedDataPoint.
            SelectedDataPoint = SelectedDataPoints.Count == 0 ? null : SelectedDataPoints[0];
          }
          break;
        // In None mode requests are ignored and no selection state changes.
        case DataPointSelectionMode.None:
          break;
      }
    }

    internal void DeselectAll()
    {
      foreach (DataPoint dataPoint in _dataPointMap)
      {
        if (dataPoint != null)
        {
          dataPoint.SetIsSelected(false);
        }
      }
      SelectedDataPoint = null;
    }

    protected internal Point GetPoint(CartesianDataPoint dataPoint, int index = -1)
    {
      return GetPoint(dataPoint, false, index);
    }

    /// <summary>
    /// Computes a point's logical position and also fills its XObject and YObject, so the point
    /// carries both values shown on its labels. The index, where the caller knows it, is the item's
    /// position in ItemsSource; equal items would all be found at the first one's.
    /// </summary>
    protected internal Point GetPoint(CartesianDataPoint dataPoint, bool reverseAxes, int index = -1)
    {
      // Point items without bindings are placed through each axis, and their label objects come
      // from the axes' labels for those positions.
      if (dataPoint.DataContext is Point && XBinding == null && YBinding == null)
      {
        Point result = (Point)dataPoint.DataContext;
        double x = XAxis.GetLogicalPosition(result.X);
        double y = YAxis.GetLogicalPosition(result.Y);
        result = new Point(x, y);
        if (XAxis != null)
        {
          dataPoint.XObject = GetObject(XAxis.GetLabel(result.X));
        }
        if (YAxis != null)
        {
          dataPoint.YObject = GetObject(YAxis.GetLabel(result.Y));
        }

        dataPoint.LogicalPoint = result;
        return result;
      }
      else
      {
        // Bindings are applied first so XObject and YObject hold the item's bound values before
        // they are read below.
        if (XBinding != null)
        {
          dataPoint.SetBinding(CartesianDataPoint.XObjectProperty, XBinding);
        }

        if (YBinding != null)
        {
          dataPoint.SetBinding(CartesianDataPoint.YObjectProperty, YBinding);
        }

        object dataContext = dataPoint.DataContext;
        double x = 0;
        if (XBinding == null)
        {
          if (reverseAxes)
          {
            if (NumericalUtils.IsPrimitiveNumerical(dataContext))
            {
              x = NumericalUtils.ConvertToDouble(dataContext);
              x = XAxis.GetLogicalPosition(x);
            }
            else
            {
              x = XAxis.GetLogicalPosition(dataContext);
            }
          }
          else
          {
            // Without an X binding and without reversed axes, the item's position in the list is
            // its X, making the X axis a category axis.
            x = index >= 0 ? index : ItemsSource.IndexOf(dataContext);
          }
          dataPoint.XObject = GetObject(XAxis.GetLabel(x));
        }
        else if (NumericalUtils.IsPrimitiveNumerical(dataPoint.XObject))
        {
          x = NumericalUtils.ConvertToDouble(dataPoint.XObject);
          x = XAxis.GetLogicalPosition(x);
        }
        else if(dataPoint.XObject != null)
        {
          // During sampling a non-numeric X with no converter is reported as NaN instead of being
          // placed, which ends the index search early.
          if (_optimising && !NumericalUtils.IsPrimitiveNumerical(dataPoint.XObject) && (XAxis.ValueConverter == null))
          {
            x = double.NaN;
          }
          else
          {
            x = XAxis.GetLogicalPosition(dataPoint.XObject);
          }
        }

        double y = 0;
        if (YBinding == null)
        {
          if (reverseAxes)
          {
            // With reversed axes the list position goes on Y and the item itself supplies the X
            // value above.
            y = index >= 0 ? index : ItemsSource.IndexOf(dataContext);
          }
          else if (NumericalUtils.IsPrimitiveNumerical(dataContext))
          {
            y = NumericalUtils.ConvertToDouble(dataContext);
            y = YAxis.GetLogicalPosition(y);
          }
          else
          {
            y = YAxis.GetLogicalPosition(dataContext);
          }
          dataPoint.YObject = GetObject(YAxis.GetLabel(y));
        }
        else if (NumericalUtils.IsPrimitiveNumerical(dataPoint.YObject))
        {
          y = NumericalUtils.ConvertToDouble(dataPoint.YObject);
          y = YAxis.GetLogicalPosition(y);
        }
        else if (dataPoint.YObject != null)
        {
          y = YAxis.GetLogicalPosition(dataPoint.YObject);
        }

        dataPoint.LogicalPoint = new Point(x, y);

        return new Point(x, y);
      }
    }

    /// <summary>
    /// Labels that parse as numbers are stored as doubles, so "12.5" becomes 12.5 while any other
    /// text stays a string.
    /// </summary>
    private object GetObject(string label)
    {
      double d;
      bool isDouble = double.TryParse(label, out d);
      if (isDouble)
      {
        return d;
      }
      return label;
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    #endregion
  }
}
