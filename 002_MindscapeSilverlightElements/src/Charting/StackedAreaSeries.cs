/*
 * Draws one layer of a stacked area chart. Each point's Y is raised by the value that the nearest
 * earlier visible StackedAreaSeries holds at the same X. The fill runs between this layer's top
 * edge and that lower layer's edge, or the Y = 0 baseline when there is no lower layer.
 * BuildChartCore stores the stacked logical values in _dataCache and the canvas points in
 * _pointsCache. The layer above reads both through GetData and _pointsCache, so lower layers must
 * be built before higher ones. AnalyseSeries refills _dataCache through StackedSeriesUtils and
 * passes the lower layer's cache along.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// A ChartView series where the areas are stacked up on each other.
    /// </summary>
    /// <example>
    /// All series in the stacked series must be of the same type.
    /// <h3>Example</h3>
    /// <code lang="XAML">
    /// &lt;cf:ChartView x:Name="ChartView" ContentPadding="30"&gt;
    ///     &lt;cf:ChartView.Series&gt;
    ///         &lt;cf:DataSeriesCollection&gt;
    ///             &lt;cf:StackedAreaSeries  Title="Example Stacked Area"&gt;
    ///                 &lt;cf:StackedAreaSeries.ItemsSource&gt;
    ///                     &lt;cf:DataPointSeries&gt;
    ///                         &lt;cf:DataPointSeries.DataPoints&gt;
    ///                             &lt;cf:CartesianDataPoint X="10" Y="50"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="20" Y="60"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="30" Y="70"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="40" Y="40"/&gt;
    ///                         &lt;/cf:DataPointSeries.DataPoints&gt;
    ///                     &lt;/cf:DataPointSeries&gt;
    ///                 &lt;/cf:StackedAreaSeries.ItemsSource&gt;
    ///             &lt;/cf:StackedAreaSeries&gt;
    ///             &lt;cf:StackedAreaSeries  Title="Example Stacked Area"&gt;
    ///                 &lt;cf:StackedAreaSeries.ItemsSource&gt;
    ///                     &lt;cf:DataPointSeries&gt;
    ///                         &lt;cf:DataPointSeries.DataPoints&gt;
    ///                             &lt;cf:CartesianDataPoint X="10" Y="50"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="20" Y="60"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="30" Y="70"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="40" Y="40"/&gt;
    ///                         &lt;/cf:DataPointSeries.DataPoints&gt;
    ///                     &lt;/cf:DataPointSeries&gt;
    ///                 &lt;/cf:StackedAreaSeries.ItemsSource&gt;
    ///             &lt;/cf:StackedAreaSeries&gt;
    ///         &lt;/cf:DataSeriesCollection&gt;
    ///     &lt;/cf:ChartView.Series&gt;
    /// &lt;/cf:ChartView&gt;
    /// </code>
    /// </example>
    public class StackedAreaSeries : AreaSeries
    {
        #region Private members
        /// <summary>
        /// Canvas points of this layer's top edge in plot order; the layer above walks them
        /// backwards to close its fill.
        /// </summary>
        IList<Point> _pointsCache;

        /// <summary>
        /// Stacked logical Y keyed by exact logical X; the layer above reads it through GetData.
        /// </summary>
        Dictionary<double, double> _dataCache;

        /// <summary>
        /// The top-edge line, exposed through LinePath; it is null until the first build.
        /// </summary>
        Path _path;
        #endregion

        /// <summary>
        /// Initializes a new instance of the StackedAreaSeries class.
        /// </summary>
        public StackedAreaSeries()
        {
            DefaultStyleKey = typeof(StackedAreaSeries);
        }

        internal override Path LinePath
        {
            get
            {
                return _path;
            }
        }


        /// <summary>
        /// Bulids a specific area series.
        /// </summary>
        protected override void BuildChartCore()
        {
            // BuildPath also hands back the figure, so the first point can become its StartPoint
            // while later points go into the segment.
            PolyLineSegment areaSegment = new PolyLineSegment();
            PathFigure areaFigure;
            Path area = GeometryUtils.BuildPath(areaSegment, out areaFigure);

            if (AreaStyle != null)
            {
                area.Style = AreaStyle;
            }

            if (area.Fill == null && SeriesBrush != null)
            {
                area.Fill = GetAreaBrush();
            }

            PolyLineSegment lineSegment = new PolyLineSegment();
            PathFigure lineFigure;
            _path = GeometryUtils.BuildPath(lineSegment, out lineFigure);

            if (LineStyle != null)
            {
                _path.Style = LineStyle;
            }

            if (DashArray != null)
            {
                DoubleCollection doubleCollection = new DoubleCollection();

                foreach (double d in DashArray)
                {
                    double dash = (double)d;
                    doubleCollection.Add(dash);
                }

                _path.StrokeDashArray = doubleCollection;
            }

            if (_path.Stroke == null && SeriesBrush != null)
            {
                _path.Stroke = SeriesBrush;
            }

            // The area is added before the line, so the line draws over the fill.
            Canvas.Children.Add(area);
            Canvas.Children.Add(_path);

            StackedAreaSeries previousSeries = GetPreviousSeries();

            // Both caches are replaced on every build, so the layer above never reads values from
            // an earlier layout.
            _pointsCache = new List<Point>();
            _dataCache = new Dictionary<double, double>();

            double left = double.MaxValue;
            double right = double.MinValue;

            // Same stepping as the other series: advance by IndexStep, jump to SmallestDataIndex
            // or LargestDataIndex when one lies inside the next step, and finish on MaximumIndex.
            int index = MinimumIndex;

            while (true)
            {
                if (index > MaximumIndex)
                {
                    index = MaximumIndex;
                }

                object objectData = ItemsSource[index];

                Point point;
                ChartSymbol chartSymbol = GetChartSymbol(objectData, index, out point);

                PrepareDataPoint(chartSymbol, index);

                // Example: if the lower layer holds 60 at X = 20 and this item has Y = 60, the
                // stored and drawn Y is 120. An X that the lower layer lacks adds 0, because the
                // lookup matches X exactly.
                if (previousSeries != null)
                {
                    point.Y += previousSeries.GetData(point.X);
                }

                // Assignment by indexer, so a repeated X keeps the last stacked value.
                _dataCache[point.X] = point.Y;

                left = Math.Min(left, point.X);
                right = Math.Max(right, point.X);

                Point p = ConvertLogicalToPhysicalPoint(point);
                _pointsCache.Add(p);

                // The first visited item opens both figures and the later items extend them, so
                // the line and the top of the fill share the same points.
                if (index == MinimumIndex)
                {
                    lineFigure.StartPoint = p;
                    areaFigure.StartPoint = p;
                }
                else
                {
                    lineSegment.Points.Add(p);
                    areaSegment.Points.Add(p);
                }

                if (SymbolStyle != null)
                {
                    chartSymbol.Style = SymbolStyle;

                    if (chartSymbol.Background == null && SeriesBrush != null)
                    {
                        chartSymbol.Background = SeriesBrush;
                    }

                    if (chartSymbol.BorderBrush == null && SeriesBrush != null)
                    {
                        chartSymbol.BorderBrush = SeriesBrush;
                    }

                    // ZIndex 100 keeps the markers above the area and the line.
                    Canvas.SetZIndex(chartSymbol, 100);
                    Canvas.SetLeft(chartSymbol, p.X);
                    Canvas.SetTop(chartSymbol, p.Y);

                    Canvas.Children.Add(chartSymbol);
                }

                if (ShowDataLabels)
                {
                    // The label also gets the next raw item (index + 1, not the next visited
                    // index), stacked the same way; on the last item both points are the same.
                    Point nextPoint = point;

                    if (index < ItemsSource.Count - 1)
                    {
                        ChartSymbol nextSymbol = new ChartSymbol(ItemsSource[index + 1]);

                        nextPoint = GetPoint(nextSymbol, index + 1);

                        if (previousSeries != null)
                        {
                            nextPoint.Y += previousSeries.GetData(nextPoint.X);
                        }
                    }

                    AddDataLabel(index, point, nextPoint, _path.Stroke);
                }

                if (index == MaximumIndex)
                {
                    break;
                }

                if (LargestDataIndex > 0 && LargestDataIndex > index && (index >= SmallestDataIndex || SmallestDataIndex > LargestDataIndex) && LargestDataIndex < index + IndexStep)
                {
                    index = LargestDataIndex;
                }
                else if (SmallestDataIndex > 0 && SmallestDataIndex > index && SmallestDataIndex < index + IndexStep)
                {
                    index = SmallestDataIndex;
                }
                else
                {
                    index += IndexStep;
                }
            }

            // With a lower layer, the outline goes from this layer's right end down to the lower
            // layer's value at right, then back along the lower layer's cached points in reverse,
            // then to its value at left, enclosing only the band between the two layers.
            if (previousSeries != null)
            {
                areaSegment.Points.Add(ConvertLogicalToPhysicalPoint(new Point(right, previousSeries.GetData(right))));

                for (int i = previousSeries._pointsCache.Count - 1; i >= 0; i--)
                {
                    areaSegment.Points.Add(previousSeries._pointsCache[i]);
                }

                areaSegment.Points.Add(ConvertLogicalToPhysicalPoint(new Point(left, previousSeries.GetData(left))));
            }
            else
            {
                // With no lower layer, the band closes on the Y = 0 baseline at the rightmost and
                // then the leftmost X.
                areaSegment.Points.Add(ConvertLogicalToPhysicalPoint(new Point(right, 0)));

                areaSegment.Points.Add(ConvertLogicalToPhysicalPoint(new Point(left, 0)));
            }
        }

        /// <summary>
        /// Returns 0 when x is not a key, because TryGetValue leaves the default value.
        /// </summary>
        private double GetData(double x)
        {
            double data;
            _dataCache.TryGetValue(x, out data);
            return data;
        }

        /// <summary>
        /// Scans backwards from this series' own position for the nearest StackedAreaSeries that is
        /// not collapsed, skipping other series types. If this series is not in Series, IndexOf
        /// gives -1 and the result is null.
        /// </summary>
        private StackedAreaSeries GetPreviousSeries()
        {
            int me = Series.IndexOf(this);

            for (int i = me - 1; i >= 0; i--)
            {
                if (Series[i] is StackedAreaSeries && Series[i].Visibility != Visibility.Collapsed)
                {
                    return Series[i] as StackedAreaSeries;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs only when this series belongs to a Series list. It fills a fresh _dataCache and
        /// passes StackedSeriesUtils the lower layer's cache, or null for the bottom layer.
        /// </summary>
        internal override void AnalyseSeries()
        {
            if (Series != null)
            {
                StackedAreaSeries previousSeries = GetPreviousSeries();

                _dataCache = new Dictionary<double, double>();

                StackedSeriesUtils.AnalyseStackedSeries(this, previousSeries == null ? null : previousSeries._dataCache, _dataCache);
            }
        }
    }
}
