/*
 * Draws a set of data series on one shared canvas against one X axis, a main Y axis and optional
 * alternative Y axes picked by title, and turns mouse and keyboard input into highlighting, box
 * zooming, wheel zooming and panning. Series added to Series are given the shared axes and canvas,
 * and are subscribed for legend, selection, axis title and rebuild notifications; the legend items
 * are reloaded on each change. RebuildAll analyses every series and then draws them, whereas
 * BuildChartLater queues a single redraw on the dispatcher when axes report updates.
 * OnApplyTemplate must run before drawing and input work, since it swaps the placeholder canvas
 * for the template's chart canvas and hooks the mouse handlers there. Every mouse handler converts
 * the pointer into logical axis coordinates and raises a ChartMouse event carrying both the raw
 * point and the axis-clamped point.
 */
#define TRIAL

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Mindscape.SilverlightElements.Charting;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Provides a control for rendering a chart.
    /// </summary>
    [TemplatePart(Name = "PART_ChartCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_MouseCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_ForegroundCanvas", Type = typeof(Canvas))]
    [ContentProperty("Series")]
    public class Chart : Control
    {
        /// <summary>
        /// Identifies the ZoomMode dependency property
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty =
            DependencyProperty.Register("ZoomMode", typeof (ZoomMode), typeof (Chart),
                                        new PropertyMetadata(ZoomMode.None, OnZoomModeChanged));

        /// <summary>
        /// Identifies the XAxis dependency property
        /// </summary>
        public static readonly DependencyProperty XAxisProperty =
            DependencyProperty.Register("XAxis", typeof (ChartAxis), typeof (Chart),
                                        new PropertyMetadata(OnXAxisChanged));

        /// <summary>
        /// Identifies the YAxis dependency property
        /// </summary>
        public static readonly DependencyProperty YAxisProperty =
            DependencyProperty.Register("YAxis", typeof (ChartAxis), typeof (Chart),
                                        new PropertyMetadata(OnYAxisChanged));

        /// <summary>
        /// Identifies the XAxisTemplate dependency property
        /// </summary>
        public static readonly DependencyProperty XAxisTemplateProperty =
            DependencyProperty.Register("XAxisTemplate", typeof (ControlTemplate), typeof (Chart),
                                        new PropertyMetadata(OnXAxisTemplateChanged));

        /// <summary>
        /// Identifies the YAxisTemplate dependency property
        /// </summary>
        public static readonly DependencyProperty YAxisTemplateProperty =
            DependencyProperty.Register("YAxisTemplate", typeof (ControlTemplate), typeof (Chart),
                                        new PropertyMetadata(OnYAxisTemplateChanged));

        /// <summary>
        /// Identifies the TitleTemplate dependency property
        /// </summary>
        public static readonly DependencyProperty TitleTemplateProperty =
            DependencyProperty.Register("TitleTemplate", typeof (DataTemplate), typeof (Chart), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the ZoomBoxStyle dependency property
        /// </summary>
        public static readonly DependencyProperty ZoomBoxStyleProperty =
            DependencyProperty.Register("ZoomBoxStyle", typeof (Style), typeof (Chart),
                                        new PropertyMetadata(BuildDefaultZoomBoxStyle(), OnZoomBoxStyleChanged));

        /// <summary>
        /// Identifies the LegendStyle dependency property
        /// </summary>
        public static readonly DependencyProperty LegendStyleProperty =
            DependencyProperty.Register("LegendStyle", typeof (Style), typeof (Chart), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the SelectionMode dependency property
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register("SelectionMode", typeof (DataSeriesSelectionMode), typeof (Chart),
                                        new PropertyMetadata(OnSelectionModeChanged));

        /// <summary>
        /// Identifies the LegendPosition dependency property
        /// </summary>
        public static readonly DependencyProperty LegendPositionProperty =
            DependencyProperty.Register("LegendPosition", typeof (LegendPosition), typeof (Chart),
                                        new PropertyMetadata(LegendPosition.Right, OnLegendPositionChanged));

        /// <summary>
        /// Identifies the Title dependency property
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof (string), typeof (Chart), new PropertyMetadata(null));

        /// <summary>
        /// Occurs when zoom is canceled
        /// </summary>
        public event EventHandler ZoomCanceled;

        /// <summary>
        /// Starts as a detached placeholder so series and clears have a canvas before a template
        /// exists; OnApplyTemplate clears it and replaces it with the template's chart canvas,
        /// which all series then draw on.
        /// </summary>
        private Canvas _canvas = new Canvas();

        /// <summary>
        /// Alternative Y axes. Series pick one by matching their YAxisTitle against an axis Title
        /// in GetYAxis, so titles act as keys here.
        /// </summary>
        private readonly ObservableCollection<ChartAxis> _axes = new ObservableCollection<ChartAxis>();

        private readonly ObservableCollection<UIElement> _foregroundElements = new ObservableCollection<UIElement>();

        private readonly ObservableCollection<UIElement> _backgroundElements = new ObservableCollection<UIElement>();

        /// <summary>
        /// Reloaded from this chart whenever the series collection or any series' legend items
        /// change, and exposed read-only through LegendItems.
        /// </summary>
        private readonly LegendItemCollection _legendItems = new LegendItemCollection();

        /// <summary>
        /// Owned by the chart and never replaced; the constructor subscribes to its changes, so
        /// series are wired up as they are added.
        /// </summary>
        private ObservableCollection<DataSeries> _series;

        private readonly List<DataSeries> _hookedSeries = new List<DataSeries>();

        private Canvas _foregroundCanvas;

        private Canvas _mouseCanvas;

        /// <summary>
        /// One rectangle reused for every box zoom: it is added to the foreground canvas on press,
        /// resized on move and removed on release or Escape. Its presence in the foreground canvas
        /// is what marks a box as still valid on release.
        /// </summary>
        private Rectangle _zoomBorder;

        private bool _isMouseDown;

        private bool _isMouseOver;

        /// <summary>
        /// Physical press position relative to the mouse canvas, used to size the zoom box against
        /// later positions.
        /// </summary>
        private Point _mouseDownPoint;

        /// <summary>
        /// Press point in axis units; release pairs it with the release point to form the logical
        /// zoom rectangle.
        /// </summary>
        private Point _logicalMouseDown;

        /// <summary>
        /// Position from the previous move event. Panning moves the axes by the difference from
        /// this point, so each move pans only by the distance covered since the last one.
        /// </summary>
        private Point _mouseMovePoint;

        /// <summary>
        /// Series holding the currently selected point, tracked so single-point selection can clear
        /// it when another series selects a point.
        /// </summary>
        private DataSeries _selectedDataSeries;

        /// <summary>
        /// True once OnLegendPositionChanged has installed its own centre style, so leaving Center
        /// clears the style this class installed.
        /// </summary>
        private bool _isUsingDefaultCenterLegendStyle;

        /// <summary>
        /// Set while a BuildChart call is waiting on the dispatcher; BuildChartLater skips queuing
        /// while it is true.
        /// </summary>
        private bool _buildChartQueued;

        /// <summary>
        /// Initializes a new instance of the <see cref="Chart"/> class.
        /// </summary>
        public Chart()
        {
            // Makes the control look up its default template and style under the Chart type key.
            DefaultStyleKey = typeof (Chart);

            LicensingUtils.NotifyTrialVersion();

            // The zoom rectangle picks up ZoomBoxStyle, which at this point is the default style
            // built once for the property metadata; OnZoomBoxStyleChanged keeps it in step
            // afterwards.
            PrepareZoomBorder();
            _series = new ObservableCollection<DataSeries>();

            // Subscriptions are made before any series or alternative axis exists, so every later
            // addition goes through these handlers.
            _series.CollectionChanged += Series_CollectionChanged;
            _axes.CollectionChanged += AlternateYAxes_CollectionChanged;
            // Nothing in the constructor draws; the first full analyse-and-draw happens when the
            // control is loaded.
            Loaded += Chart_Loaded;
            
            // A new chart has no X axis, since the property has no default value, so one is
            // created here. The assignment runs OnXAxisChanged, which orients the axis, applies
            // the template and hooks its events.
            if (XAxis == null)
                XAxis = new ChartAxis
                {
                    Title = "X Axis"
                };
            
            // An axis whose Minimum equals Maximum has no usable range, so it is switched to
            // automatic scaling. OnXAxisChanged makes the same check for axes assigned later.
            if (XAxis.Maximum == XAxis.Minimum)
                XAxis.IsAuto = true;

            // As with X, the default Y axis is created here and wired through OnYAxisChanged.
            if (YAxis == null)
                YAxis = new ChartAxis
                {
                    Title = "Y Axis"
                };
            
            if (YAxis.Maximum == YAxis.Minimum)
                YAxis.IsAuto = true;
        }

        /// <summary>
        /// Sets up alternative Y axes as they are added. Each gets the same horizontal orientation
        /// as the main Y axis, and its title is hidden unless its title visibility was set
        /// explicitly.
        /// </summary>
        private void AlternateYAxes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ChartAxis axis in e.NewItems)
                {
                    axis.Orientation = Orientation.Horizontal;
                    
                    // TitleVisibilityChanged keeps an explicit choice, so an axis whose
                    // TitleVisibility was set to Visible before it was added still shows its
                    // title.
                    if (!axis.TitleVisibilityChanged)
                        axis.TitleVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Handles the Loaded event of the Chart control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Chart_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the full analyse-and-draw, which also catches series added before the control
            // entered the visual tree.
            RebuildAll();
        }

        /// <summary>
        /// Prepares the zoom border
        /// </summary>
        private void PrepareZoomBorder()
        {
            _zoomBorder = new Rectangle();
            _zoomBorder.Style = ZoomBoxStyle;
        }

        /// <summary>
        /// Creates the default ZoomBox style
        /// </summary>
        /// <returns>A new Style instances with the default ZoomBox style</returns>
        private static Style BuildDefaultZoomBoxStyle()
        {
            // Built once by the static field initializer, so every chart that keeps the default
            // shares this Style instance.
            Style style = new Style(typeof (Rectangle));
            // Fill and stroke both use alpha 150 out of 255, so the box stays partly see-through
            // over the plotted series.
            style.Setters.Add(new Setter(Rectangle.FillProperty,
                                         new SolidColorBrush(new
                                                                 Color
                                                                 {
                                                                     A = 150,
                                                                     R = 132,
                                                                     G = 132,
                                                                     B = 200
                                                                 })));
            style.Setters.Add(new Setter(Rectangle.StrokeThicknessProperty, 2.0));
            style.Setters.Add(new Setter(Rectangle.StrokeProperty,
                                         new SolidColorBrush(new
                                                                 Color
                                                                 {
                                                                     A = 150,
                                                                     R = 32,
                                                                     G = 32,
                                                                     B = 50
                                                                 })));
            return style;
        }

        /// <summary>
        /// Handles the CollectionChanged event of the series control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Handlers are removed from outgoing series, so a series taken out of the chart no
            // longer triggers legend reloads, selection tracking or rebuilds here.
            if (e.OldItems != null || e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (DataSeries series in (e.OldItems != null ? e.OldItems.OfType<DataSeries>() : _hookedSeries.Except(Series)).ToList())
                {
                    series.LegendItemsChanged -= DataSeries_LegendItemsChanged;
                    series.SelectedDataPointChanged -= DataSeries_SelectedDataPointChanged;
                    series.YAxisTitleChanged -= DataSeries_YAxisTitleChanged;
                    series.RebuildAll -= DataSeries_RebuildAll;
                    _hookedSeries.Remove(series);
                }
            }
            if (e.NewItems != null)
            {
                foreach (DataSeries series in e.NewItems.OfType<DataSeries>())
                {
                    // Each incoming series receives the shared collection, the shared X axis, the
                    // Y axis named by its YAxisTitle (or the main one) and the drawing canvas.
                    // OnApplyTemplate repeats the axis and canvas assignment once the real canvas
                    // exists.
                    series.SetSeries(Series);
                    series.XAxis = XAxis;
                    series.YAxis = GetYAxis(series.YAxisTitle);
                    series.Canvas = _canvas;
                    series.LegendItemsChanged += DataSeries_LegendItemsChanged;
                    series.SelectedDataPointChanged += DataSeries_SelectedDataPointChanged;
                    series.YAxisTitleChanged += DataSeries_YAxisTitleChanged;
                    series.RebuildAll += DataSeries_RebuildAll;
                    _hookedSeries.Add(series);
                    
                    // A default title is given only if none is set and none is bound, so a binding
                    // that has not produced a value yet is not overwritten. The number is the
                    // one-based position: a series added third with no title gets "Series 3".
                    if (series.Title == null && series.GetBindingExpression(DataSeries.TitleProperty) == null)
                        series.Title = "Series " + (Series.IndexOf(series) + 1);
                }
            }
            
            // Reload runs for every kind of change, including moves and resets, so the legend
            // follows the current collection.
            _legendItems.Reload(this);
        }

        /// <summary>
        /// When a series switches to a different Y axis title, its axis is looked up again, falling
        /// back to the main Y axis when no alternative matches. The whole chart is then analysed
        /// and redrawn, since the series now scales against another range.
        /// </summary>
        private void DataSeries_YAxisTitleChanged(object sender, EventArgs e)
        {
            var series = sender as DataSeries;
            series.YAxis = GetYAxis(series.YAxisTitle);
            RebuildAll();
        }

        /// <summary>
        /// Keeps _selectedDataSeries pointing at the series whose point is selected. Example in
        /// SingleDataPoint mode: series A holds a selected point and series B selects one; B
        /// differs from A and its point is selected, so A.DeselectAll runs and B becomes the
        /// tracked series. When the tracked series itself reports no selected point, tracking is
        /// cleared and nothing else happens.
        /// </summary>
        private void DataSeries_SelectedDataPointChanged(object sender, SelectedDataPointChangedEventArgs e)
        {
            var series = sender as DataSeries;
            if (_selectedDataSeries != null && series != _selectedDataSeries)
            {
                // In other modes several series may keep selections at once; only the tracked
                // series is updated below.
                if (SelectionMode == DataSeriesSelectionMode.SingleDataPoint)
                {
                    if (series.SelectedDataPoint != null && series.SelectedDataPoint.IsSelected)
                    {
                        _selectedDataSeries.DeselectAll();
                    }
                }
            }

            if (_selectedDataSeries == series && series.SelectedDataPoint == null)
            {
                _selectedDataSeries = null;
                return;
            }

            // A change that leaves the series' point unselected does not take over tracking.
            if (series.SelectedDataPoint != null && series.SelectedDataPoint.IsSelected)
            {
                _selectedDataSeries = series;
            }
        }

        /// <summary>
        /// Series request a full rebuild through this event, the same path used when an axis value
        /// converter changes.
        /// </summary>
        private void DataSeries_RebuildAll(object sender, EventArgs e)
        {
            RebuildAll();
        }

        /// <summary>
        /// Rebuilds the whole chart, analysing and visualizing the data series again.
        /// </summary>
        private void RebuildAll()
        {
            // A hidden chart skips both analysis and drawing, and its canvas keeps whatever was
            // drawn before.
            if (Visibility == Visibility.Visible)
            {
                if (_canvas != null)
                    _canvas.Children.Clear();

                // All series are analysed before any is built, so no series draws while another in
                // the collection is still unanalysed.
                foreach (var serie in Series)
                {
                    serie.AnalyseSeries();
                }

                // Analysis runs even without a canvas; only the drawing step needs one.
                if (_canvas != null)
                {
                    foreach (var serie in Series)
                    {
                        serie.BuildChart();
                    }
                }
                // Added after the series so it lands on the canvas last.
                AddWatermark();
            }
        }

        /// <summary>
        /// Handles the LegendItemsChanged event of the DataSeries control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void DataSeries_LegendItemsChanged(object sender, EventArgs e)
        {
            // Any series changing its legend entries rebuilds the whole legend list rather than
            // patching one entry.
            _legendItems.Reload(this);
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The zoom rectangle is placed on this canvas, so box zooming needs this part.
            _foregroundCanvas = GetTemplateChild("PART_ForegroundCanvas") as Canvas;

            // Clears whatever was drawn on the previous canvas, whether the placeholder or the
            // last template's, before the reference moves to the new part.
            _canvas.Children.Clear();

            _canvas = GetTemplateChild("PART_ChartCanvas") as Canvas;
            _mouseCanvas = GetTemplateChild("PART_MouseCanvas") as Canvas;

            // All pointer handling hangs off the chart canvas, while pointer positions are
            // measured relative to the mouse canvas.
            _canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
            _canvas.MouseMove += Canvas_MouseMove;
            _canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
            _canvas.MouseWheel += Canvas_MouseWheel;
            _canvas.MouseEnter += Canvas_MouseEnter;
            _canvas.MouseLeave += Canvas_MouseLeave;
            // The mouse canvas takes hit tests only when zooming is enabled; OnZoomModeChanged
            // keeps this in step afterwards.
            _mouseCanvas.IsHitTestVisible = ZoomMode != ZoomMode.None;

            // Series added before the template was applied still point at the placeholder canvas,
            // so each is reattached here along with its axes.
            foreach (var series in _series)
            {
                series.XAxis = XAxis;
                series.YAxis = GetYAxis(series.YAxisTitle);
                series.Canvas = _canvas;
            }
        }

        /// <summary>
        /// Handles the MouseLeave event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // Cleared before the event is raised, so handlers see the pointer as outside.
            _isMouseOver = false;

            Point mousePosition = e.GetPosition(_mouseCanvas);
            double logicalX = XAxis.ConvertPhysicalToLogical(mousePosition.X, _canvas.ActualWidth);
            double logicalY = YAxis.ConvertPhysicalToLogical(mousePosition.Y, _canvas.ActualHeight);

            // Every highlighted point is cleared, as nothing is under the pointer any more.
            CheckMouseLeaveHighlights();

            // The args carry the raw physical point, the unclamped logical point and the same
            // point clamped to the current axis ranges.
            OnChartMouseLeave(new ChartMouseEventArgs(mousePosition, new Point(logicalX, logicalY),
                                                      BuildConstrainedLogicalPoint(logicalX, logicalY),
                                                      _isMouseDown, _isMouseOver));
        }

        /// <summary>
        /// Clears the highlight on every series; used when the pointer leaves the canvas.
        /// </summary>
        private void CheckMouseLeaveHighlights()
        {
            foreach (var series in Series)
            {
                series.UnHighlightDataPoints();
            }
        }

        /// <summary>
        /// Handles the MouseEnter event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseEnter(object sender, MouseEventArgs e)
        {
            // Set first, so the raised event reports the pointer as over the chart.
            _isMouseOver = true;

            Point mousePosition = e.GetPosition(_mouseCanvas);
            double logicalX = XAxis.ConvertPhysicalToLogical(mousePosition.X, _canvas.ActualWidth);
            double logicalY = YAxis.ConvertPhysicalToLogical(mousePosition.Y, _canvas.ActualHeight);

            OnChartMouseEnter(new ChartMouseEventArgs(mousePosition, new Point(logicalX, logicalY),
                                                      BuildConstrainedLogicalPoint(logicalX, logicalY),
                                                      _isMouseDown, _isMouseOver));
        }

        /// <summary>
        /// Handles the MouseWheel event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseWheelEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel zoom is ignored during a drag, so it cannot change the axes under an active
            // zoom box or pan.
            if (ZoomMode != ZoomMode.None && !_isMouseDown)
            {
                Point mousePosition = e.GetPosition(_mouseCanvas);
                // Pointer position as a fraction of the plot, 0 at the left or top edge and 1 at
                // the right or bottom edge.
                double x = mousePosition.X / _mouseCanvas.ActualWidth;
                double y = mousePosition.Y / _mouseCanvas.ActualHeight;
                // Only the sign of Delta is used, so each notch zooms by the same step whatever
                // its size.
                double direction = e.Delta > 0 ? 1 : -1;

                double xRange = XAxis.ActualMaximum - XAxis.ActualMinimum;
                double yRange = YAxis.ActualMaximum - YAxis.ActualMinimum;

                // A forward turn narrows the range to 90 percent and a backward turn widens it to
                // 110 percent, so one step in then one step out leaves 0.99 of the starting range,
                // not the starting range.
                double scale = 0.9;
                
                if (direction < 0)
                    scale = 1.1;

                double newXRange = xRange*scale;
                double newYRange = yRange*scale;

                // The difference is positive when zooming in and negative when zooming out, which
                // turns the same updates below into shrinking or growing.
                double xDifference = xRange - newXRange;
                double yDifference = yRange - newYRange;

                // The X difference is split in proportion to the pointer, so the value under it
                // stays put. Example: range 0 to 100, pointer at x = 0.25, zoom in: the difference
                // is 10, the minimum becomes 2.5 and the maximum 92.5, and 25 percent across 2.5
                // to 92.5 is still 25.
                if (ZoomMode != ZoomMode.Vertical)
                {
                    XAxis.ActualMinimum += xDifference*x;
                    XAxis.ActualMaximum -= xDifference - (xDifference*x);
                }

                // The Y split is the mirror image because y is measured from the top, which the
                // formulas treat as the maximum. Example: range 0 to 100, y = 0.25, zoom in: the
                // minimum gains 7.5 and the maximum loses 2.5, giving 7.5 to 97.5, where a quarter
                // down from the top is still 75, as before.
                if (ZoomMode != ZoomMode.Horizontal)
                {
                    YAxis.ActualMinimum += yDifference - (yDifference*y);
                    YAxis.ActualMaximum -= yDifference*y;

                }
            }
        }

        /// <summary>
        /// Handles the MouseLeftButtonUp event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var canvas = sender as Canvas;
            // Cleared first; the event raised below also passes false explicitly for the button
            // state.
            _isMouseDown = false;

            Point mousePosition = e.GetPosition(_mouseCanvas);
            double logicalX = XAxis.ConvertPhysicalToLogical(mousePosition.X, _canvas.ActualWidth);
            double logicalY = YAxis.ConvertPhysicalToLogical(mousePosition.Y, _canvas.ActualHeight);

            // Box zooming happens only in tracking mode; a Ctrl-drag pan ends without it.
            if (MouseMode == ChartMouseMode.Tracking)
            {
                // A box of 5 pixels or less in either direction counts as a click and is only
                // removed. Horizontal mode starts the box at full height and Vertical mode at full
                // width, so only the dragged dimension has to pass.
                if (_zoomBorder.Width > 5.0 && _zoomBorder.Height > 5.0)
                {
                    // The rectangle must still be on the foreground canvas for the box to apply;
                    // Escape removes it, so a cancelled box is not applied.
                    if (ZoomMode != ZoomMode.None)
                    {
                        //When removing the zoom border last, weird things happen when the mouse up is outside of the Chart
                        if (_foregroundCanvas.Children.Contains(_zoomBorder))
                        {
                            // Press and release points are sorted, so dragging in any direction
                            // gives the same box. Example: press at logical x 40 and release at 10
                            // gives a box from 10 to 40.
                            double minLogicalX = Math.Min(_logicalMouseDown.X, logicalX);
                            double maxLogicalX = Math.Max(_logicalMouseDown.X, logicalX);
                            double minLogicalY = Math.Min(_logicalMouseDown.Y, logicalY);
                            double maxLogicalY = Math.Max(_logicalMouseDown.Y, logicalY);

                            if (ZoomMode != ZoomMode.Vertical)
                            {
                                // Max with the current minimum and Min with the current maximum
                                // keep the new range inside the old one, so a box can only narrow
                                // the axis. Example: axis 0 to 100 with a box from 20 to 60 gives
                                // 20 to 60; a box from -10 to 60 gives 0 to 60.
                                XAxis.ActualMinimum = Math.Max(XAxis.ActualMinimum, minLogicalX);
                                XAxis.ActualMaximum = Math.Min(XAxis.ActualMaximum, maxLogicalX);
                            }

                            if (ZoomMode != ZoomMode.Horizontal)
                            {
                                // In Horizontal mode the Y range is left alone, mirroring the X
                                // check above.
                                YAxis.ActualMinimum = Math.Max(YAxis.ActualMinimum, minLogicalY);
                                YAxis.ActualMaximum = Math.Min(YAxis.ActualMaximum, maxLogicalY);
                            }
                        }
                    }
                }
            }
            // Removal happens whatever the mode or box size, so a small or rejected box disappears
            // too.
            _foregroundCanvas.Children.Remove(_zoomBorder);
            // Releases the capture taken on press, so later moves outside the canvas no longer
            // reach it.
            canvas.ReleaseMouseCapture();
            OnChartMouseLeftButtonUp(new ChartMouseEventArgs(mousePosition, new Point(logicalX, logicalY),
                                                             BuildConstrainedLogicalPoint(logicalX, logicalY),
                                                             false, _isMouseOver));
        }

        /// <summary>
        /// Handles the MouseMove event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            var mousePosition = e.GetPosition(_mouseCanvas);
            // Converted against the mouse canvas size, like the press, so logical points match
            // across a drag.
            double logicalX = XAxis.ConvertPhysicalToLogical(mousePosition.X, _mouseCanvas.ActualWidth);
            double logicalY = YAxis.ConvertPhysicalToLogical(mousePosition.Y, _mouseCanvas.ActualHeight);
            // During a drag the pointer drives the zoom box or the pan; otherwise it only updates
            // highlights.
            if (_isMouseDown)
            {
                var xDif = mousePosition.X - _mouseDownPoint.X;
                var yDif = mousePosition.Y - _mouseDownPoint.Y;
                if (MouseMode == ChartMouseMode.Tracking && ZoomMode != ZoomMode.None)
                {
                    if (ZoomMode != ZoomMode.Vertical)
                    {
                        // The left edge is the smaller of press and current X, clamped at 0, so
                        // dragging left past the edge keeps the box on the canvas. In Vertical
                        // mode the left edge stays at the 0 set on press.
                        Canvas.SetLeft(_zoomBorder, Math.Max(0.0, Math.Min(mousePosition.X, _mouseDownPoint.X)));
                    }
                    if (ZoomMode != ZoomMode.Horizontal)
                    {
                        Canvas.SetTop(_zoomBorder, Math.Max(0.0, Math.Min(mousePosition.Y, _mouseDownPoint.Y)));
                    }
                    if (xDif > 0 && ZoomMode != ZoomMode.Vertical)
                    {
                        // Width is capped by the room left on the dragged side. Example: canvas
                        // 400 wide, press at 50: dragging right to 450 gives min(400, 350) = 350,
                        // reaching the right edge; dragging left to -30 gives min(80, 50) = 50,
                        // reaching the left edge.
                        _zoomBorder.Width = Math.Min(xDif, _canvas.ActualWidth - _mouseDownPoint.X);
                    } else if (ZoomMode != ZoomMode.Vertical)
                    {
                        _zoomBorder.Width = Math.Min(Math.Abs(xDif), _mouseDownPoint.X);
                    }

                    // Height follows the same rule against the press Y and the canvas height; in
                    // Horizontal mode it keeps the full height set on press.
                    if (yDif > 0 && ZoomMode != ZoomMode.Horizontal)
                    {
                        _zoomBorder.Height = Math.Min(yDif, _canvas.ActualHeight - _mouseDownPoint.Y);
                    } else if (ZoomMode != ZoomMode.Horizontal)
                    {
                        _zoomBorder.Height = Math.Min(Math.Abs(yDif), _mouseDownPoint.Y);
                    }
                }
                else if (MouseMode == ChartMouseMode.Pan)
                {
                    // Panning converts the physical step since the last move into axis units, so
                    // the chart follows the pointer step by step rather than jumping relative to
                    // the press point.
                    var xDiffLog = XAxis.ConvertPhysicalToLogicalSize((mousePosition.X - _mouseMovePoint.X),
                                                                      _mouseCanvas.ActualWidth);
                    var yDiffLog = YAxis.ConvertPhysicalToLogicalSize(mousePosition.Y - _mouseMovePoint.Y,
                                                                      _mouseCanvas.ActualHeight);
                    // Only the X step is negated; changing either sign reverses the pan direction
                    // on that axis.
                    XAxis.Pan(-xDiffLog);
                    YAxis.Pan(yDiffLog);
                }
            }
            else
            {
                CheckMouseMoveHighlights(mousePosition);
            }
            // Stored after use, so the next move measures its pan step from here.
            _mouseMovePoint = mousePosition;
            OnChartMouseMove(new ChartMouseEventArgs(mousePosition, new Point(logicalX, logicalY),
                                                     BuildConstrainedLogicalPoint(logicalX, logicalY),
                                                     _isMouseDown, _isMouseOver));
        }

        /// <summary>
        /// Checks whether a highlight should occur on mouse move and highlights the DataPoint in that case
        /// </summary>
        /// <param name="mousePosition">The mouse position</param>
        private void CheckMouseMoveHighlights(Point mousePosition)
        {
            // Only X is used: each series is asked to highlight its closest point given the
            // pointer's logical X, whatever the pointer's Y.
            double logicalX = XAxis.ConvertPhysicalToLogical(mousePosition.X, _mouseCanvas.ActualWidth);

            foreach (var series in Series)
            {
                series.HighlightClosestDataPoint(logicalX);
            }
}

        /// <summary>
        /// Handles the MouseLeftButtonDown event of the Canvas control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var canvas = sender as Canvas;
            // Set before anything else, so following moves are treated as a drag.
            _isMouseDown = true;
            var mouseDownPoint = e.GetPosition(_mouseCanvas);
            double logicalX = XAxis.ConvertPhysicalToLogical(mouseDownPoint.X, _mouseCanvas.ActualWidth);
            double logicalY = YAxis.ConvertPhysicalToLogical(mouseDownPoint.Y, _mouseCanvas.ActualHeight);

            _mouseDownPoint = mouseDownPoint;
            _logicalMouseDown = new Point(logicalX, logicalY);
            // The mode is chosen on each press: holding Ctrl pans, otherwise the press tracks a
            // zoom box. The mode stays until the next press.
            MouseMode = IsHoldingCtrl ? ChartMouseMode.Pan : ChartMouseMode.Tracking;

            if (MouseMode == ChartMouseMode.Tracking)
            {
                if (ZoomMode != ZoomMode.None)
                {
                    // In Vertical mode the box spans the full width from the left edge and only
                    // its height grows; in Horizontal mode it spans the full height from the top
                    // and only its width grows; otherwise it starts as a zero-size box at the
                    // press point.
                    Canvas.SetLeft(_zoomBorder, ZoomMode == ZoomMode.Vertical ? 0.0 : mouseDownPoint.X);
                    Canvas.SetTop(_zoomBorder, ZoomMode == ZoomMode.Horizontal ? 0.0 : mouseDownPoint.Y);
                    _zoomBorder.Width = ZoomMode == ZoomMode.Vertical ? _mouseCanvas.ActualWidth : 0.0;
                    _zoomBorder.Height = ZoomMode == ZoomMode.Horizontal ? _mouseCanvas.ActualHeight : 0.0;
                    // The parent check avoids adding the same rectangle twice, which fails because
                    // an element can have only one parent.
                    if (_zoomBorder.Parent == null)
                        _foregroundCanvas.Children.Add(_zoomBorder);
                }
            }

            // Capture keeps move and release events arriving here even when the pointer leaves the
            // canvas mid-drag.
            canvas.CaptureMouse();
            OnChartMouseLeftButtonDown(new ChartMouseEventArgs(mouseDownPoint, new Point(logicalX, logicalY),
                                                               BuildConstrainedLogicalPoint(logicalX, logicalY),
                                                               true, _isMouseOver));
        }

        /// <summary>
        /// Called before the KeyDown event occurs.
        /// </summary>
        /// <param name="e">The data for the event.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Escape cancels only a tracking drag in progress: the box is removed and ZoomCanceled
            // is raised. The drag itself continues until release, which then finds no box to
            // apply.
            if (e.Key == Key.Escape)
            {
                if (MouseMode == ChartMouseMode.Tracking)
                {
                    if (_isMouseDown)
                    {
                        _foregroundCanvas.Children.Remove(_zoomBorder);
                        OnZoomCanceled();
                    }
                }
            }
        }

        /// <summary>
        /// Called when a zoom operation gets canceled
        /// </summary>
        private void OnZoomCanceled()
        {
            if (ZoomCanceled != null)
                ZoomCanceled(this, new EventArgs());
        }

        /// <summary>
        /// Builds a logical point constraint by the min/max values of the axes
        /// </summary>
        /// <param name="logicalX">The logical X point</param>
        /// <param name="logicalY">The logical Y point</param>
        /// <returns>A logical point, constrained by the axes</returns>
        private Point BuildConstrainedLogicalPoint(double logicalX, double logicalY)
        {
            // Clamps each coordinate into the current axis range. Example: X range 0 to 10 and Y
            // range 0 to 5 turn the logical point (12, -1) into (10, 0), while (3, 4) is
            // unchanged.
            return new Point(
                Math.Max(XAxis.ActualMinimum, Math.Min(XAxis.ActualMaximum, logicalX)),
                Math.Max(YAxis.ActualMinimum, Math.Min(YAxis.ActualMaximum, logicalY)));
        }

        /// <summary>
        /// Occurs when the mouse moved over the Chart
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> ChartMouseMove;

        /// <summary>
        /// Occurs when the mouse enters the Chart
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> ChartMouseEnter;

        /// <summary>
        /// Occurs when the mouse leaves the Chart
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> ChartMouseLeave;

        /// <summary>
        /// Occurs when the left mouse button is released over the Chart
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> ChartMouseLeftButtonUp;

        /// <summary>
        /// Occurs when the left mouse button is pressed over the Chart
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> ChartMouseLeftButtonDown;

        /// <summary>
        /// Raises the ChartMouseLeftButtonDown event of the Chart object
        /// </summary>
        /// <param name="args">The arguments</param>
        private void OnChartMouseLeftButtonDown(ChartMouseEventArgs args)
        {
            // The handler is copied to a local before the null check, so it cannot become null
            // between the check and the call; the other raisers below follow the same pattern.
            EventHandler<ChartMouseEventArgs> handler = ChartMouseLeftButtonDown;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Raises the ChartMouseLeftButtonUp event of the Chart object
        /// </summary>
        /// <param name="args">The arguments</param>
        private void OnChartMouseLeftButtonUp(ChartMouseEventArgs args)
        {
            EventHandler<ChartMouseEventArgs> handler = ChartMouseLeftButtonUp;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Raises the ChartMouseEnter event of the Chart object
        /// </summary>
        /// <param name="args">The arguments</param>
        private void OnChartMouseEnter(ChartMouseEventArgs args)
        {
            EventHandler<ChartMouseEventArgs> handler = ChartMouseEnter;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Raises the ChartMouseLeave event of the Chart object
        /// </summary>
        /// <param name="args">The arguments</param>
        private void OnChartMouseLeave(ChartMouseEventArgs args)
        {
            EventHandler<ChartMouseEventArgs> handler = ChartMouseLeave;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Raises the ChartMouseMove event of the Chart object
        /// </summary>
        /// <param name="args">The arguments</param>
        private void OnChartMouseMove(ChartMouseEventArgs args)
        {
            EventHandler<ChartMouseEventArgs> handler = ChartMouseMove;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Gets the current mouse mode
        /// </summary>
        public ChartMouseMode MouseMode { get; internal set; }

        /// <summary>
        /// Gets or sets the zoom mode, determining in what direction(s) the charts zooms
        /// </summary>
        /// <value>The zoom mode.</value>
        public ZoomMode ZoomMode
        {
            get { return (ZoomMode) GetValue(ZoomModeProperty); }
            set { SetValue(ZoomModeProperty, value); }
        }

        /// <summary>
        /// Invoked when the ZoomMode property's value is changed
        /// </summary>
        /// <param name="d">The sender</param>
        /// <param name="e">The event arguments</param>
        private static void OnZoomModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnZoomModeChanged();
        }

        /// <summary>
        /// Called wjen the ZoomMode property is changed
        /// </summary>
        private void OnZoomModeChanged()
        {
            // The mouse canvas exists only after OnApplyTemplate; a mode set earlier is applied
            // there instead.
            if (_mouseCanvas != null)
            {
                if (ZoomMode == ZoomMode.None)
                {
                    _mouseCanvas.IsHitTestVisible = false;
                }
                else
                {
                    _mouseCanvas.IsHitTestVisible = true;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user is holding the ctrl button
        /// </summary>
        /// <value><c>true</c> if the user is holding the ctrl button; otherwise, <c>false</c>.</value>
        private static bool IsHoldingCtrl
        {
            // The mask test still counts Ctrl when other modifiers are held with it, so Ctrl+Shift
            // also pans.
            get { return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control; }
        }

        /// <summary>
        /// Gets the list of foreground elements.
        /// </summary>
        /// <value>The foreground elements.</value>
        public Collection<UIElement> ForegroundElements
        {
            get { return _foregroundElements; }
        }

        /// <summary>
        /// Gets the list of background elements.
        /// </summary>
        /// <value>The background elements.</value>
        public Collection<UIElement> BackgroundElements
        {
            get { return _backgroundElements; }
        }

        /// <summary>
        /// Gets the y axis with the corresponding name
        /// </summary>
        /// <param name="name">The name of the Y axis</param>
        /// <returns>The y axis associatied with the passed name, or the default Y axis</returns>
        private ChartAxis GetYAxis(string name)
        {
            // Null or empty names, and names that no alternative axis carries, resolve to the main
            // Y axis.
            if (string.IsNullOrEmpty(name)) return YAxis;

            foreach (var axis in _axes)
            {
                // string.Equals compares case-sensitively, and when two alternative axes share a
                // title the first in the collection wins.
                if (name.Equals(axis.Title))
                {
                    return axis;
                }
            }
            return YAxis;
        }

        /// <summary>
        /// Gets the series
        /// </summary>
        public ObservableCollection<DataSeries> Series
        {
            get { return _series; }
        }

        /// <summary>
        /// Gets or sets the X axis
        /// </summary>
        public ChartAxis XAxis
        {
            get { return (ChartAxis) GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        /// <summary>
        /// Occurs when the value of the XAxis property changes 
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="e">The event args</param>
        private static void OnXAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnXAxisChanged(e);
        }

        /// <summary>
        /// Handles the ValueChanged event of the XAxis properly. First unregisters the event
        /// from the old axis, then datasets, and reregisters on the new axis to all datasets as well
        /// </summary>
        /// <param name="e">The event args</param>
        private void OnXAxisChanged(DependencyPropertyChangedEventArgs e)
        {
            // The old axis is unhooked, so its updates and converter changes no longer redraw this
            // chart.
            var oldValue = e.OldValue as ChartAxis;
            if (oldValue != null)
            {
                oldValue.ValueConverterChanged -= OnAxisValueConverterChanged;
                oldValue.AxisUpdated -= OnAxisUpdated;
            }
            if (XAxis != null)
            {
                // Applies to axes assigned later as well, not only to the default one from the
                // constructor.
                if (XAxis.Minimum == XAxis.Maximum)
                    XAxis.IsAuto = true;
                
                // The X axis gets Vertical orientation and every Y axis gets Horizontal; ChartAxis
                // decides what that means for its layout.
                XAxis.Orientation = Orientation.Vertical;
                // The template is applied both here and in OnXAxisTemplateChanged, so the order in
                // which the two properties are set does not matter.
                XAxis.Template = XAxisTemplate;
                // A converter change leads to a full analyse-and-draw, while plain axis updates
                // only queue a redraw.
                XAxis.ValueConverterChanged += OnAxisValueConverterChanged;
                XAxis.AxisUpdated += OnAxisUpdated;
                // Every series switches to the new axis; setting the axis to null leaves series on
                // the previous one.
                foreach (var series in Series)
                {
                    series.XAxis = XAxis;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Y axis
        /// </summary>
        public ChartAxis YAxis
        {
            get { return (ChartAxis) GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        /// <summary>
        /// Occurs when the value of the YAxis changed
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="e">The event args</param>
        private static void OnYAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnYAxisChanged(e);
        }

        /// <summary>
        /// Handles the ValueChanged event of the YAxis properly. First unregisters the event
        /// from the old axis, then datasets, and reregisters on the new axis to all datasets as well
        /// </summary>
        /// <param name="e">The event args</param>
        private void OnYAxisChanged(DependencyPropertyChangedEventArgs e)
        {
            var oldValue = e.OldValue as ChartAxis;
            if (oldValue != null)
            {
                oldValue.ValueConverterChanged -= OnAxisValueConverterChanged;
                oldValue.AxisUpdated -= OnAxisUpdated;
            }
            // Every series is pointed at the new main Y axis, including ones whose YAxisTitle
            // matched an alternative axis; the next YAxisTitle change or template application
            // resolves by title again.
            if (YAxis != null)
            {
                if (YAxis.Minimum == YAxis.Maximum)
                    YAxis.IsAuto = true;

                YAxis.Orientation = Orientation.Horizontal;
                YAxis.Template = YAxisTemplate;
                YAxis.ValueConverterChanged += OnAxisValueConverterChanged;
                YAxis.AxisUpdated += OnAxisUpdated;
                foreach (var series in Series)
                {
                    series.YAxis = YAxis;
                }
            }
        }

        /// <summary>
        /// Occurs when an axis raises its updated event
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event args</param>
        private void OnAxisUpdated(object sender, EventArgs e)
        {
            // Axis updates are coalesced: any number arriving before the dispatcher runs the
            // queued callback lead to one BuildChart.
            BuildChartLater();
        }

        /// <summary>
        /// Handles the ValueConverterChanged event of the YAxis depency object property control
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Empty event args.</param>
        private void OnAxisValueConverterChanged(object sender, EventArgs e)
        {
            // A new converter changes how values map onto the axis, so the series are analysed
            // again as well as redrawn.
            RebuildAll();
        }

        /// <summary>
        /// Gets or sets the XAxisTemplate
        /// </summary>
        public ControlTemplate XAxisTemplate
        {
            get { return (ControlTemplate) GetValue(XAxisTemplateProperty); }
            set { SetValue(XAxisTemplateProperty, value); }
        }

        /// <summary>
        /// XAxisTemplateProperty changed
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnXAxisTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnXAxisTemplateChanged();
        }

        /// <summary>
        /// Called when the XAxisTemplateProperty is changed
        /// </summary>
        private void OnXAxisTemplateChanged()
        {
            // Skipped while the X axis is null; OnXAxisChanged applies the template to the next
            // axis assigned.
            if (XAxis != null)
                XAxis.Template = XAxisTemplate;
        }

        /// <summary>
        /// Gets or sets the YAxisTemplate
        /// </summary>
        public ControlTemplate YAxisTemplate
        {
            get { return (ControlTemplate) GetValue(YAxisTemplateProperty); }
            set { SetValue(YAxisTemplateProperty, value); }
        }

        /// <summary>
        /// YAxisTemplateProperty changed
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnYAxisTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnYAxisTemplateChanged();
        }

        /// <summary>
        /// Called when the YAxisTemplateProperty is changed
        /// </summary>
        private void OnYAxisTemplateChanged()
        {
            // Skipped while the Y axis is null; OnYAxisChanged applies the template to the next
            // axis assigned.
            if (YAxis != null)
                YAxis.Template = YAxisTemplate;
        }

        /// <summary>
        /// Gets or sets the TitleTemplate
        /// </summary>
        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate) GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ZoomBoxStyle
        /// </summary>
        public Style ZoomBoxStyle
        {
            get { return (Style) GetValue(ZoomBoxStyleProperty); }
            set { SetValue(ZoomBoxStyleProperty, value); }
        }

        /// <summary>
        /// ZoomBoxStyleProperty changed
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnZoomBoxStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnZoomBoxStyleChanged();
        }

        /// <summary>
        /// Called when teh ZoomBoxStyle property is changed
        /// </summary>
        private void OnZoomBoxStyleChanged()
        {
            // _zoomBorder is created in the constructor, so it exists even when the style changes
            // before the template is applied.
            _zoomBorder.Style = ZoomBoxStyle;
        }

        /// <summary>
        /// Gets or sets the legend style.
        /// </summary>
        /// <value>The legend style.</value>
        public Style LegendStyle
        {
            get { return (Style) GetValue(LegendStyleProperty); }
            set { SetValue(LegendStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the selection mode to select DataPoints
        /// </summary>
        public DataSeriesSelectionMode SelectionMode
        {
            get { return (DataSeriesSelectionMode) GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// Called when the SelectionModeProperty is changed
        /// </summary>
        private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnSelectionModeChanged();
        }

        /// <summary>
        /// Called when the selection mode changes
        /// </summary>
        private void OnSelectionModeChanged()
        {
            // Switching to SingleDataPoint clears every selection in every series, so no two
            // series keep a selected point; switching to any other mode keeps existing selections.
            if (SelectionMode == DataSeriesSelectionMode.SingleDataPoint)
            {
                foreach (var series in Series)
                {
                    series.DeselectAll();
                }
            }
        }

        /// <summary>
        /// Gets a read-only collection of legend items.
        /// </summary>
        /// <value>The legend items.</value>
        public ReadOnlyCollection<LegendItem> LegendItems
        {
            // The collection instance itself is returned as the read-only view, so callers see
            // later reloads through the same object.
            get { return _legendItems; }
        }

        /// <summary>
        /// Gets or sets the position of the legend.
        /// </summary>
        /// <value>The position of the legend.</value>
        public LegendPosition LegendPosition
        {
            get { return (LegendPosition) GetValue(LegendPositionProperty); }
            set { SetValue(LegendPositionProperty, value); }
        }

        /// <summary>
        /// Called when the LegendPositionProperty is changed
        /// </summary>
        private static void OnLegendPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Chart) d).OnLegendPositionChanged();
        }

        /// <summary>
        /// Called when the legend position changes
        /// </summary>
        private void OnLegendPositionChanged()
        {
            // With the legend in the centre and no style of its own, a default style aligns it to
            // the top right, and the flag records that this class set it.
            if (LegendPosition == LegendPosition.Center && LegendStyle == null)
            {
                _isUsingDefaultCenterLegendStyle = true;

                var style = new Style(typeof (Legend));
                style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
                style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Top));
                LegendStyle = style;
            }
            else
            {
                // Moving away from Center clears the style only when this class installed it; a
                // style the user supplied before choosing Center never sets the flag, so it stays.
                if (LegendPosition != LegendPosition.Center && _isUsingDefaultCenterLegendStyle)
                {
                    _isUsingDefaultCenterLegendStyle = false;
                    LegendStyle = null;
                }
            }
        }

        /// <summary>
        /// Gets the alternative y axes. For multiple y axis charts, this collection provides the
        /// list of additional y axes
        /// </summary>
        public Collection<ChartAxis> AlternativeYAxes
        {
            // Additions to this collection are oriented and have their titles hidden by
            // AlternateYAxes_CollectionChanged.
            get { return _axes; }
        }

        /// <summary>
        /// Gets or sets the title of the entire Chart
        /// </summary>
        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Builds the chart if it isn't queued for building already, otherwise, do nothing
        /// </summary>
        private void BuildChartLater()
        {
            // BeginInvoke defers the draw until the current work on the UI thread finishes, so
            // several axis changes made together are drawn once.
            if (!_buildChartQueued)
            {
                _buildChartQueued = true;
                this.Dispatcher.BeginInvoke(BuildChart);
            }
        }

        /// <summary>
        /// Builds the chart, visualizing the title and series. Should be called after OnApplyTemplate
        /// </summary>
        private void BuildChart()
        {
            // Unlike RebuildAll, this only redraws from the existing analysis, and it clears the
            // canvas even when the chart is hidden, so a hidden chart is left blank.
            _canvas.Children.Clear();

            if (this.Visibility == Visibility.Visible)
            {
                foreach (var serie in Series)
                {
                    serie.BuildChart();
                }

                AddWatermark();
            }

            // Cleared after drawing, so the next axis update queues a fresh build.
            _buildChartQueued = false;
        }

        /// <summary>
        /// Conditional("TRIAL") removes calls to this method at compile time unless TRIAL is
        /// defined in the calling file; the define at the top of this file keeps the watermark
        /// calls in RebuildAll and BuildChart.
        /// </summary>
        [Conditional("TRIAL")]
        private void AddWatermark()
        {
            // Drawn onto the chart canvas, which both draw paths clear first, so it is added again
            // on every draw.
            Watermark.AddWatermark(_canvas);
        }
    }
}
