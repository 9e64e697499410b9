/*
 * Draws a stacked, smoothed area: a spline through this series' stacked points, plus a filled band
 * between that spline and the spline of the nearest earlier visible StackedSplineAreaSeries, or
 * the zero line when there is none. Stacking works as in the line series: each Y is raised by the
 * previous series' _dataCache value at the same X. The previous series' physical spline points in
 * _lineCache trace the band's lower edge, so lower series must build first. GetY reads the built
 * spline back, interpolating between its points to give a logical Y for any X.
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
    public class StackedSplineAreaSeries : AreaSeries
    {
        Dictionary<double, double> _dataCache;
        /// <summary>
        /// The spline's polyline points in physical coordinates. The series above reads them to
        /// trace its lower edge.
        /// </summary>
        private PolyLineSegment _lineCache;

        private Path _spline;

        public StackedSplineAreaSeries()
        {
            DefaultStyleKey = typeof(StackedSplineAreaSeries);
        }

        protected override void BuildChartCore()
        {
            // The filled area is added to the canvas before _spline, so the line draws over it.
            Path path = new Path();

            if (AreaStyle != null)
            {
                path.Style = AreaStyle;
            }

            if (path.Fill == null && SeriesBrush != null)
            {
                path.Fill = GetAreaBrush();
            }

            Canvas.Children.Add(path);

            _spline = new Path();

            // Collects the stacked points in physical coordinates, in visit order. Both splines
            // are built from them.
            PointCollection splineFrom = new PointCollection();

            Canvas.Children.Add(_spline);

            if (LineStyle != null)
            {
                _spline.Style = LineStyle;
            }

            if (_spline.Stroke == null && SeriesBrush != null)
            {
                _spline.Stroke = SeriesBrush;
            }

            if (DashArray != null)
            {
                DoubleCollection dc = new DoubleCollection();
                foreach (double d in DashArray)
                {
                    dc.Add(d);
                }
                _spline.StrokeDashArray = dc;
            }

            StackedSplineAreaSeries previousSeries = GetPreviousSeries();

            _dataCache = new Dictionary<double, double>();

            // These track the logical X range visited, which is where the area closes down to its
            // base.
            double xMin = double.MaxValue, xMax = double.MinValue;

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
                    // An X missing from the previous series' cache adds 0.
                    point.Y += previousSeries.GetData(point.X);
                }

                _dataCache[point.X] = point.Y;

                Point displayPoint = ConvertLogicalToPhysicalPoint(point);

                xMin = Math.Min(xMin, point.X);
                xMax = Math.Max(xMax, point.X);

                splineFrom.Add(displayPoint);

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
                    // ZIndex 100 keeps symbols above the area and the line.
                    Canvas.SetZIndex(symbol, 100);
                    Canvas.SetLeft(symbol, displayPoint.X);
                    Canvas.SetTop(symbol, displayPoint.Y);
                    Canvas.Children.Add(symbol);
                }

                if (ShowDataLabels)
                {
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

                    AddDataLabel(i, point, nextPoint, _spline.Stroke);
                }

                if (i == MaximumIndex)
                {
                    break;
                }

                // This lands on the largest or smallest data index when it lies inside the next
                // step. For example, with i = 4 and IndexStep = 4, a LargestDataIndex of 6 is
                // visited instead of 8.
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

            PathGeometry geometry = SplineUtils.CreateSpline(splineFrom, 0.4, null, false, false, 0.5);

            _spline.Data = geometry;

            // This code and GetY both expect the spline's first figure to hold a single
            // PolyLineSegment.
            _lineCache = geometry.Figures[0].Segments[0] as PolyLineSegment;

            // lastPoint is the zero baseline at xMin and firstPoint is the baseline at xMax. The
            // outline appends firstPoint before lastPoint, running right to left.
            Point lastPoint = ConvertLogicalToPhysicalPoint(new Point(xMin, 0));
            Point firstPoint = ConvertLogicalToPhysicalPoint(new Point(xMax, 0));

            // The area outline uses its own spline geometry rather than _spline's, so the points
            // appended below shape only the fill.
            PathGeometry aGeometry = SplineUtils.CreateSpline(splineFrom, 0.4, null, false, false, 0.5);

            PolyLineSegment aLine = aGeometry.Figures[0].Segments[0] as PolyLineSegment;

            // After running left to right along this spline, the outline drops to the previous
            // series' value at xMax, follows that series' spline backwards, and ends at its value
            // at xMin. Closing the figure then leaves the band between the two curves.
            if (previousSeries != null)
            {
                aLine.Points.Add(ConvertLogicalToPhysicalPoint(new Point(xMax, previousSeries.GetData(xMax))));

                for (int i = previousSeries._lineCache.Points.Count - 1; i >= 0; i--)
                {
                    aLine.Points.Add(previousSeries._lineCache.Points[i]);
                }

                aLine.Points.Add(ConvertLogicalToPhysicalPoint(new Point(xMin, previousSeries.GetData(xMin))));
            }
            else
            {
                // With nothing beneath, the outline drops to the zero line at xMax and returns
                // along it to xMin.
                aLine.Points.Add(firstPoint);
                aLine.Points.Add(lastPoint);
            }

            // Closing joins the last baseline point back to the spline's start, so the fill covers
            // the enclosed region.
            aGeometry.Figures[0].IsClosed = true;
            aGeometry.Figures[0].IsFilled = true;

            path.Data = aGeometry;
        }

        private double GetData(double x)
        {
            double d ;
            // A missing X yields 0.
            _dataCache.TryGetValue(x, out d); //default value
            return d;
        }

        private StackedSplineAreaSeries GetPreviousSeries()
        {
            int index = Series.IndexOf(this);
            for (int i = index - 1; i >= 0; i--)
            {
                if ((Series[i] as StackedSplineAreaSeries) != null && Series[i].Visibility != Visibility.Collapsed)
                {
                    return Series[i] as StackedSplineAreaSeries;
                }
            }

            return null;
        }

        internal override void AnalyseSeries()
        {
            if (Series != null)
            {
                StackedSplineAreaSeries previousSeries = GetPreviousSeries();

                _dataCache = new Dictionary<double, double>();

                StackedSeriesUtils.AnalyseStackedSeries(
                    this,
                    previousSeries == null ? null : previousSeries._dataCache,
                    _dataCache);
            }
        }

        /// <summary>
        /// This converts x to a physical position, finds the two neighbouring spline points around
        /// it and interpolates linearly between them, then converts the result back to logical. For
        /// low (10, 50), high (20, 70) and a physical value of 15, the result is 50 + 5 × 2 = 60
        /// before conversion. Before the first build it returns NaN.
        /// </summary>
        public override double GetY(double x)
        {
            if (_spline != null)
            {
                PathGeometry geometry = _spline.Data as PathGeometry;
                PathFigure figure = geometry.Figures[0];
                PolyLineSegment segment = figure.Segments[0] as PolyLineSegment;

                double physicalValue = XAxis.ConvertLogicalToPhysical(x, Canvas.ActualWidth);

                Point low, high;
                GetLowAndHigh(segment.Points, 0, segment.Points.Count - 1, physicalValue, out low, out high);


                double ydiff = (high.Y - low.Y);
                double xdiff = (high.X - low.X);

                double yPhysicalValue = (physicalValue - low.X) * (ydiff / xdiff) + low.Y;

                double yLogicalValue = YAxis.ConvertPhysicalToLogical(yPhysicalValue, Canvas.ActualHeight);

                return yLogicalValue;
            }

            return double.NaN;
        }

        /// <summary>
        /// This bisects the points, which must be in ascending X order, until the two indices are
        /// adjacent. With five points and the target between X of points 2 and 3, the midpoint 2
        /// lies below the target, so start becomes 2; the midpoint 3 is at or above it, so end
        /// becomes 3 and (p2, p3) is returned. A target outside the range ends at the first or last
        /// pair.
        /// </summary>
        void GetLowAndHigh(PointCollection collection, int startIndex, int endIndex, double target, out Point low, out Point high)
        {
            low = collection[startIndex];
            high = collection[endIndex];

            if (endIndex - startIndex == 1)
            {
                return;
            }

            int newEnd = (startIndex + endIndex) / 2;

            Point p = collection[newEnd];

            // A point exactly at the target becomes the upper bound.
            if (p.X >= target)
            {
                endIndex = newEnd;
            }
            else if (p.X <= target)
            {
                startIndex = newEnd;
            }

            GetLowAndHigh(collection, startIndex, endIndex, target, out low, out high);
        }
    }
}
