/*
 * Draws a series as a smoothed curve over a filled region that reaches down to the logical Y = 0
 * baseline, and reads Y values back from that curve. BuildChartCore walks the items from
 * MinimumIndex to MaximumIndex and turns each one into a canvas point, placing optional symbols
 * and labels as it goes. It then builds one spline geometry for the line and a second one, with
 * two baseline points added, for the fill. GetY searches the line's polyline points for the pair
 * around a given X and interpolates between them; before any build it returns NaN.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// This class represents an area series.  It allows you to graph this data
    /// on a line chart.
    /// </summary>
    /// <example>
    /// <h3>Example</h3>
    /// The SplineSeries class allows you to easily set a chart line series in the chart view.
    /// <code lang="XAML">
    /// &lt;cf:ChartView x:Name="ChartView" ContentPadding="30"&gt;
    ///     &lt;cf:ChartView.Series&gt;
    ///       &lt;cf:DataSeriesCollection&gt;
    ///         &lt;cf:DateSeries Title="Example Area Series"&gt;
    ///           &lt;cf:DateSeries.ItemsSource&gt;
    ///             &lt;cf:DataPointSeries&gt;
    ///               &lt;cf:DataPointSeries.DataPoints&gt;
    ///                 &lt;cf:CartesianDataPoint Y="10" X="50" /&gt;
    ///                 &lt;cf:CartesianDataPoint Y="20" X="60" /&gt;
    ///                 &lt;cf:CartesianDataPoint Y="30" X="76" /&gt;
    ///                 &lt;cf:CartesianDataPoint Y="40" X="82" /&gt;
    ///               &lt;/cf:DataPointSeries.DataPoints&gt;
    ///             &lt;/cf:DataPointSeries&gt;
    ///           &lt;/cf:DateSeries.ItemsSource&gt;
    ///         &lt;/cf:DateSeries&gt;
    ///       &lt;/cf:DataSeriesCollection&gt;
    ///     &lt;/cf:ChartView.Series&gt;
    /// &lt;/cf:ChartView&gt;
    /// </code>
    /// </example>
    public class SplineAreaSeries : AreaSeries
    {
        #region Private members
        /// <summary>
        /// The line Path from the latest build, and the Path whose geometry GetY reads.
        /// </summary>
        private Path _spline;
        #endregion
        
        /// <summary>
        /// Initializes a new instance of the SplineAreaSeries class.
        /// </summary>
        public SplineAreaSeries()
        {
            DefaultStyleKey = typeof(SplineAreaSeries);
        }

        /// <summary>
        /// Builds the chart for the SplineAreaSeries.
        /// </summary>
        protected override void BuildChartCore()
        {
            Path area = new Path();           

            if (AreaStyle != null)
            {
                area.Style = AreaStyle;
            }

            // An AreaStyle that sets Fill takes priority; GetAreaBrush is used only when the style
            // left Fill unset and a SeriesBrush exists.
            if (area.Fill == null && SeriesBrush != null)
            {
                area.Fill = GetAreaBrush();
            }

            // The fill is added before _spline, so at the same ZIndex the line and the symbols
            // added later draw above it.
            Canvas.Children.Add(area);

            _spline = new Path();

            PointCollection points = new PointCollection();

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
                DoubleCollection doubleCollection = new DoubleCollection();

                foreach (double d in DashArray)
                {
                    double dash = (double)d;
                    doubleCollection.Add(dash);
                }

                _spline.StrokeDashArray = doubleCollection;
            }

            // Logical X extremes of the plotted items, used after the loop to place the two
            // baseline corners of the fill.
            double left = double.MaxValue;
            double right = double.MinValue;

            // Visits MinimumIndex first, then steps by IndexStep, but jumps to LargestDataIndex or
            // SmallestDataIndex when one lies inside the next step. Example with MinimumIndex 0,
            // IndexStep 5, SmallestDataIndex 3 and LargestDataIndex 7: from 0 the smallest (3 < 5)
            // is taken, from 3 the largest (7 < 8), and from 7 the step goes to 12.
            int index = MinimumIndex;

            while (true)
            {
                // Once a step passes the end, the index is pulled back to MaximumIndex, so the
                // last item is drawn and the loop stops there.
                if (index > MaximumIndex)
                {
                    index = MaximumIndex;
                }

                object objectData = ItemsSource[index];

                Point point;
                ChartSymbol chartSymbol = GetChartSymbol(objectData, index, out point);

                PrepareDataPoint(chartSymbol, index);

                Point p = ConvertLogicalToPhysicalPoint(point);

                left = Math.Min(left, point.X);
                right = Math.Max(right, point.X);

                points.Add(p);

                // Without a SymbolStyle no marker is placed, but the point still joins the curve
                // and can still get a label.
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

                    Canvas.SetLeft(chartSymbol, p.X);
                    Canvas.SetTop(chartSymbol, p.Y);

                    Canvas.Children.Add(chartSymbol);
                }

                // The label colour follows the line's final stroke, after the style and
                // SeriesBrush fallback.
                AddDataLabel(index, _spline.Stroke);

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

            PathGeometry spline = SplineUtils.CreateSpline(points, 0.4, null, false, false, 0.5);
            _spline.Data = spline;

            Point startPoint = ConvertLogicalToPhysicalPoint(new Point(left, 0));
            Point endPoint = ConvertLogicalToPhysicalPoint(new Point(right, 0));

            // The fill takes its own CreateSpline result, because the baseline points are appended
            // to it and GetY searches the segment of _spline.Data.
            PathGeometry areaGeometry = SplineUtils.CreateSpline(points, 0.4, null, false, false, 0.5);
            PolyLineSegment seg = areaGeometry.Figures[0].Segments[0] as PolyLineSegment;

            // Right corner first, then left, so the outline runs along the curve, down to Y = 0 at
            // the rightmost X, back along the baseline, and closes to the start.
            seg.Points.Add(endPoint);
            seg.Points.Add(startPoint);

            areaGeometry.Figures[0].IsClosed = true;
            areaGeometry.Figures[0].IsFilled = true;

            area.Data = areaGeometry;
        }

        /// <summary>
        /// Gets the logical Y co-ordinate from a X co-ordinate.
        /// </summary>
        /// <param name="x">x logical co-ordinate.</param>
        /// <returns>The Y logical co-ordinate.</returns>
        public override double GetY(double x)
        {
            // Interpolates in canvas space. Example: low (10, 100), high (20, 60) and target 15
            // give a slope of -40 / 10 = -4, so actualY = 5 × -4 + 100 = 80, which is then
            // converted back to a logical Y.
            if (_spline != null)
            {
                PathGeometry geometry = _spline.Data as PathGeometry;
                PathFigure figure = geometry.Figures[0];
                PolyLineSegment seg = figure.Segments[0] as PolyLineSegment;

                double target = XAxis.ConvertLogicalToPhysical(x, Canvas.ActualWidth);

                Point low, high;
                GetLowAndHigh(seg.Points, 0, seg.Points.Count - 1, target, out low, out high);

                double heightRatio = (high.Y - low.Y);
                double widthRatio = (high.X - low.X);
                double actualY = (((target - low.X) * (heightRatio / widthRatio)) + low.Y);

                double y = YAxis.ConvertPhysicalToLogical(actualY, Canvas.ActualHeight);

                return y;
            }

            return double.NaN;
        }

        /// <summary>
        /// Binary search for the adjacent pair of points whose X values bracket target; the points
        /// are expected in increasing X order. Each call halves the range, and the caller receives
        /// low and high from the final, adjacent pair.
        /// </summary>
        private void GetLowAndHigh(PointCollection collection, int startIndex, int endIndex, double target, out Point low, out Point high)
        {
            low = collection[startIndex];
            high = collection[endIndex];

            if (endIndex - startIndex == 1)
            {
                return;
            }

            int middle = (startIndex + endIndex) / 2;
            Point midPoint = collection[middle];

            if (midPoint.X >= target)
            {
                endIndex = middle;
            }
            else if (midPoint.X <= target)
            {
                startIndex = middle;
            }

            GetLowAndHigh(collection, startIndex, endIndex, target, out low, out high);
        }
    }
}
