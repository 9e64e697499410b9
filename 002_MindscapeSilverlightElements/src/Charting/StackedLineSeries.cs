/*
 * Draws one series as a straight polyline whose every point is raised by the value that the
 * nearest earlier visible StackedLineSeries stored at the same X, so the lines pile up in Series
 * order. BuildChartCore walks the items, stacks each Y and records it in _dataCache, which the
 * next series up reads through GetData. AnalyseSeries refills the same cache through
 * StackedSeriesUtils. A lower series must fill its cache before the series above it builds or
 * analyses, or that series stacks on zero.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;


namespace Mindscape.SilverlightElements.Charting
{
    public class StackedLineSeries : LineAreaSeriesBase
    {
        /// <summary>
        /// Maps logical X to this series' stacked (not raw) Y. It is recreated on every build and
        /// analysis, and a repeated X keeps the last value written.
        /// </summary>
        Dictionary<double, double> _dataCache;
        private Path _path;

        public StackedLineSeries()
        {
            DefaultStyleKey = typeof(StackedLineSeries);
        }

        internal override Path LinePath
        {
            get { return _path; }
        }

        protected override void BuildChartCore()
        {
            PolyLineSegment polyLine = new PolyLineSegment();

            PathFigure figure;

            // BuildPath hands back the figure through the out parameter, and the loop below sets
            // its StartPoint and fills polyLine.
            _path = GeometryUtils.BuildPath(polyLine, out figure);

            if (LineStyle != null)
            {
                _path.Style = LineStyle;
            }

            if (DashArray != null)
            {
                DoubleCollection dc = new DoubleCollection();
                foreach (double d in DashArray)
                {
                    dc.Add(d);
                }
                _path.StrokeDashArray = dc;
            }

            // A stroke set by LineStyle wins, and SeriesBrush is only the fallback.
            if (_path.Stroke == null && SeriesBrush != null)
            {
                _path.Stroke = SeriesBrush;
            }

            Canvas.Children.Add(_path);

            StackedLineSeries previousSeries = GetPreviousSeries();

            _dataCache = new Dictionary<double, double>();

            // The loop visits MinimumIndex and then advances by IndexStep. An index past
            // MaximumIndex is clamped so the last item is always drawn, and the loop breaks once
            // MaximumIndex is handled.
            for (int i = MinimumIndex; ; )
            {
                if (i > MaximumIndex)
                {
                    i = MaximumIndex;
                }

                object item = ItemsSource[i];

                Point point;

                ChartSymbol symbol = GetChartSymbol(item, i, out point);

                PrepareDataPoint(symbol, i);

                if (previousSeries != null)
                {
                    // An X that the previous series has not cached adds 0.
                    point.Y += previousSeries.GetData(point.X);
                }

                _dataCache[point.X] = point.Y;

                Point displayPoint = ConvertLogicalToPhysicalPoint(point);

                // The first visited item starts the figure, and later items extend the polyline.
                if (i == MinimumIndex)
                {
                    figure.StartPoint = displayPoint;
                }
                else
                {
                    polyLine.Points.Add(displayPoint);
                }

                if (SymbolStyle != null)
                {
                    symbol.Style = SymbolStyle;
                    if (symbol.Background == null && SeriesBrush != null)
                    {
                        symbol.Background = SeriesBrush;
                    }

                    if (symbol.BorderBrush == null && SeriesBrush != null)
                    {
                        symbol.BorderBrush = SeriesBrush;
                    }

                    Canvas.SetLeft(symbol, displayPoint.X);
                    Canvas.SetTop(symbol, displayPoint.Y);
                    Canvas.Children.Add(symbol);
                }

                if (ShowDataLabels)
                {
                    // The label's neighbour is raw item i + 1, stacked the same way, even when
                    // IndexStep skips it. The last item uses its own point.
                    Point nextPoint = point;
                    if (i < ItemsSource.Count - 1)
                    {
                        ChartSymbol nextSymbol = new ChartSymbol(ItemsSource[i + 1]);
                        nextPoint = GetPoint(nextSymbol, i + 1);
                        if (previousSeries != null)
                        {
                            nextPoint.Y += previousSeries.GetData(nextPoint.X);
                        }
                    }

                    AddDataLabel(i, point, nextPoint, _path.Stroke);
                }

                if (i == MaximumIndex)
                {
                    break;
                }

                // This stops the step from skipping the extreme points. With i = 4, IndexStep = 4,
                // SmallestDataIndex = 2 and LargestDataIndex = 6, the next i is 6 instead of 8.
                if (LargestDataIndex > 0 && LargestDataIndex > i && (i >= SmallestDataIndex || SmallestDataIndex > LargestDataIndex) && LargestDataIndex < i + IndexStep)
                {
                    i = LargestDataIndex;
                }
                else if (SmallestDataIndex > 0 && SmallestDataIndex > i && SmallestDataIndex < i + IndexStep)
                {
                    i = SmallestDataIndex;
                }
                else
                {
                    i += IndexStep;
                }
            }
        }

        /// <summary>
        /// TryGetValue leaves d at 0 for a missing X, so absent positions stack on zero.
        /// </summary>
        private double GetData(double x)
        {
            double d;
            _dataCache.TryGetValue(x, out d); //default value
            return d;
        }

        /// <summary>
        /// This walks backwards from this series' position, skips other series types and collapsed
        /// ones, and returns null when this series is the lowest.
        /// </summary>
        private StackedLineSeries GetPreviousSeries()
        {
            int index = Series.IndexOf(this);
            for (int i = index - 1; i >= 0; i--)
            {
                if ((Series[i] as StackedLineSeries) != null && Series[i].Visibility != Visibility.Collapsed)
                {
                    return Series[i] as StackedLineSeries;
                }
            }

            return null;
        }

        /// <summary>
        /// The previous series' cache is passed along (null when there is none), so lower series
        /// must be analysed first.
        /// </summary>
        internal override void AnalyseSeries()
        {
            if (Series != null)
            {
                StackedLineSeries previousSeries = GetPreviousSeries();

                _dataCache = new Dictionary<double, double>();

                StackedSeriesUtils.AnalyseStackedSeries(
                    this,
                    previousSeries == null ? null : previousSeries._dataCache,
                    _dataCache);
            }
        }
    }
}
