/*
 * Draws a series as a smoothed curve through its plotted items and reads Y values back from that
 * curve. BuildChartCore walks the items from MinimumIndex to MaximumIndex, converts each one to a
 * canvas point, places optional symbols and labels, and then sets a single spline geometry on
 * _spline. GetY searches that geometry's polyline points for the pair around a given X and
 * interpolates between them, returning NaN before the first build.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// The SplineSeries class has points connected together with a spline. 
    /// </summary>
    /// <example>
    /// <h3>Example</h3>
    /// The SplineSeries class allows you to easily set a chart line series in the chart view.
    /// <code lang="XAML">
    /// &lt;cf:ChartView x:Name="ChartView" ContentPadding="30"&gt;
    ///     &lt;cf:ChartView.Series&gt;
    ///         &lt;cf:DataSeriesCollection&gt;
    ///             &lt;cf:SplineSeries Title="Example Spline Series"&gt;
    ///                 &lt;cf:SplineSeries.ItemsSource&gt;
    ///                     &lt;cf:DataPointSeries&gt;
    ///                         &lt;cf:DataPointSeries.DataPoints&gt;
    ///                             &lt;cf:CartesianDataPoint X="50" Y="100"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="60" Y="110"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="70" Y="120"/&gt;
    ///                             &lt;cf:CartesianDataPoint X="80" Y="140"/&gt;
    ///                         &lt;/cf:DataPointSeries.DataPoints&gt;
    ///                     &lt;/cf:DataPointSeries&gt;
    ///                 &lt;/cf:SplineSeries.ItemsSource&gt;
    ///             &lt;/cf:SplineSeries&gt;
    ///         &lt;/cf:DataSeriesCollection&gt;
    ///     &lt;/cf:ChartView.Series&gt;
    /// &lt;/cf:ChartView&gt;
    /// </code>
    /// </example>
    public class SplineSeries : LineAreaSeriesBase
    {
        /// <summary>
        /// Set by BuildChartCore; GetY returns NaN while it is null.
        /// </summary>
        private Path _spline;

        /// <summary>
        /// Instatiates the SplineSeries class.
        /// </summary>
        public SplineSeries()
        {
            DefaultStyleKey = typeof(SplineSeries);
        }

        /// <summary>
        /// Build the chart for a specified spline series.
        /// </summary>
        protected override void BuildChartCore()
        {
            _spline = new Path();;

            PointCollection points = new PointCollection();

            // Added before the loop, so markers added inside the loop draw above the line.
            Canvas.Children.Add(_spline);

            if (LineStyle != null)
            {
                _spline.Style = LineStyle;      
            }

            // A LineStyle that sets Stroke takes priority; SeriesBrush is used only as a fallback.
            if (_spline.Stroke == null && SeriesBrush != null)
            {
                _spline.Stroke = SeriesBrush;
            }

            // Copied item by item into a new DoubleCollection that becomes the line's dash
            // pattern.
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
            
            // Steps by IndexStep from MinimumIndex, but jumps to LargestDataIndex or
            // SmallestDataIndex when one of them falls inside the next step, so thinning the items
            // out does not skip those points.
            int index = MinimumIndex;

            while (true)
            {
                // A step past the end is pulled back to MaximumIndex, so the last item is always
                // drawn and the loop ends on it.
                if (index > MaximumIndex)
                {
                    index = MaximumIndex;
                }

                object objectData = ItemsSource[index];

                Point point;
                ChartSymbol chartSymbol = GetChartSymbol(objectData, index, out point);

                PrepareDataPoint(chartSymbol, index);

                Point p = ConvertLogicalToPhysicalPoint(point);

                // Points are collected in visit order and passed to CreateSpline only after the
                // loop, once all of them are known.
                points.Add(p);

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

                // Labels use the line's final stroke, set above from the style or from
                // SeriesBrush.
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

            PathGeometry geometry = SplineUtils.CreateSpline(points, 0.4, null, false, false, 0.5);
            _spline.Data = geometry;
        }

        /// <summary>
        /// Gets the logical Y co-ordinate from a X co-ordinate.
        /// </summary>
        /// <param name="x">x logical co-ordinate.</param>
        /// <returns>The Y logical co-ordinate.</returns>
        public override double GetY(double x)
        {
            if (_spline != null)
            {
                PathGeometry geometry = _spline.Data as PathGeometry;
                PathFigure figure = geometry.Figures[0];
                PolyLineSegment seg = figure.Segments[0] as PolyLineSegment;

                // X converted to canvas pixels, because the segment's points are in physical
                // coordinates.
                double target = XAxis.ConvertLogicalToPhysical(x, Canvas.ActualWidth);

                Point low, high;
                GetLowAndHigh(seg.Points, 0, seg.Points.Count - 1, target, out low, out high);

                // Straight-line interpolation between the two bracketing points, and the result is
                // converted back to a logical Y.
                double heightRatio = (high.Y - low.Y);
                double widthRatio = (high.X - low.X);
                double actualY = (((target - low.X) * (heightRatio / widthRatio)) + low.Y);

                double y = YAxis.ConvertPhysicalToLogical(actualY, Canvas.ActualHeight);

                return y;
            }

            return double.NaN;
        }

        /// <summary>
        /// Recursive binary search over points in increasing X order. Example with X values 0, 10,
        /// 20, 30 and target 15: range 0–3 has middle 1 (X 10 &lt; 15), so start moves to 1; range
        /// 1–3 has middle 2 (X 20 ≥ 15), so end moves to 2; range 1–2 is adjacent, giving the
        /// points at X 10 and 20.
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
