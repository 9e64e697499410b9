/*
 * Renders one series as a filled area beneath a line by building two Path elements on the chart
 * Canvas: a closed, filled figure for the area and an open polyline for the stroke. BuildChartCore
 * walks ItemsSource from MinimumIndex to MaximumIndex in IndexStep jumps and feeds each converted
 * point into both figures. When a step would skip LargestDataIndex or SmallestDataIndex, the walk
 * lands on that index instead. Each visited point may also get a styled ChartSymbol and a data
 * label. After the walk, the area is dropped to logical Y zero at both ends so that it closes
 * against the baseline.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// An area chart series.
    /// </summary>
    public class AreaSeries : LineAreaSeriesBase
    {
        /// <summary>
        /// The line path from the most recent BuildChartCore call; null before the first build, and
        /// replaced by a new path on each build.
        /// </summary>
        private Path _path;

        /// <summary>
        /// Initializes a new instance of the <see cref="AreaSeries"/> class.
        /// </summary>
        public AreaSeries()
        {
            // Selects the default template style keyed on this exact type rather than on the base
            // series class.
            DefaultStyleKey = typeof(AreaSeries);
        }

        /// <summary>
        /// Identifies the <see cref="AreaStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AreaStyleProperty =
            DependencyProperty.Register(
                "AreaStyle",
                typeof(System.Windows.Style),
                typeof(AreaSeries),
                new PropertyMetadata(BuildDefaultAreaStyle(), OnAreaStyleChanged));

        /// <summary>
        /// Gets or sets the Style for the area path element.
        /// </summary>
        /// <value>The Style for the area path element.</value>
        public System.Windows.Style AreaStyle
        {
            get { return (System.Windows.Style)GetValue(AreaStyleProperty); }
            set { SetValue(AreaStyleProperty, value); }
        }

        /// <summary>
        /// Called when the AreaStyle property is set.
        /// </summary>
        /// <param name="d">The object on which the property was changed.</param>
        /// <param name="e">Event data about the changed property.</param>
        private static void OnAreaStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AreaSeries)d).OnAreaStyleChanged();
        }

        /// <summary>
        /// Called when the AreaStyle is changed.
        /// </summary>
        private void OnAreaStyleChanged()
        {
           
        }

        /// <summary>
        /// Builds a default style for the chart area.
        /// </summary>
        /// <returns></returns>
        private static System.Windows.Style BuildDefaultAreaStyle()
        {
            // This runs once, when the static AreaStyleProperty field initializes, so every
            // AreaSeries without its own AreaStyle shares this one Style object, which targets
            // Path elements.
            Style areaStyle = new Style(typeof (Path));

            LinearGradientBrush highlightBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
            };

            highlightBrush.GradientStops.Add(
                new GradientStop
                {
                    Offset = 0.0d,
                    Color = new Color() { A=119, R=51, G=51, B=221  }
                });

            highlightBrush.GradientStops.Add(
                new GradientStop
                {
                    Offset = 1.0d,
                    Color = new Color() { A = 209, R = 51, G = 51, B = 221 }
                }); 

            return areaStyle;
        }

        /// <summary>
        /// Gets the path that draws the series line.
        /// </summary>
        /// <value>The series line path.</value>
        internal override Path LinePath
        {
            get
            {
                // Returns the stroke path built by BuildChartCore, so callers get null until the
                // chart has been built at least once.
                return _path;
            }
        }

        /// <summary>
        /// Builds the chart inside the Canvas.
        /// </summary>
        protected override void BuildChartCore()
        {
            PolyLineSegment areaLine = new PolyLineSegment();
            PathFigure areaFigure;
            // BuildPath hands back the figure through the out parameter so that its start point
            // can be set once the first data point is known.
            Path areaPath = GeometryUtils.BuildPath(areaLine, out areaFigure);
            // Filling and closing the figure lets the final baseline points join back to the start
            // point, which bounds the shape by the data line and the zero line.
            areaFigure.IsFilled = true;
            areaFigure.IsClosed = true;            

            // The style is applied first, so a Fill from AreaStyle takes precedence and
            // GetAreaBrush is only the fallback when the style leaves Fill unset.
            if (AreaStyle != null)
            {
                areaPath.Style = AreaStyle;
            }

            if (areaPath.Fill == null && SeriesBrush != null)
            {
                // Create the area background gradient
                areaPath.Fill = GetAreaBrush();
            }

            // create the path for the line itself
            PolyLineSegment line = new PolyLineSegment();
            PathFigure figure;
            _path = GeometryUtils.BuildPath(line,out figure);

            if (LineStyle != null)
            {
                _path.Style = LineStyle;
            }

            if (DashArray != null)
            {
                DoubleCollection dashArray = new DoubleCollection();

                foreach (double d in DashArray)
                {
                    dashArray.Add(d);
                }

                _path.StrokeDashArray = dashArray;
            }

            // Same precedence as the area: a Stroke set by LineStyle wins over SeriesBrush.
            if (_path.Stroke == null && SeriesBrush != null)
            {
                _path.Stroke = SeriesBrush;
            }

            // add the path to the Canvas
            Canvas.Children.Add(areaPath);
            // The line is added after the area so that it draws on top of the fill.
            Canvas.Children.Add(_path);

            // start at the left limit
            double minX = double.MaxValue;
            // Starting from the opposite extremes means the first visited X replaces both bounds.
            double maxX = double.MinValue;

            int i = MinimumIndex;

            while (true)
            {
                // never go past the right limit
                if (i > MaximumIndex)
                {
                    // Clamping instead of stopping makes sure the last index is always drawn when
                    // the step overshoots; for example, with MaximumIndex 10 and IndexStep 4 from
                    // 0, the walk visits 0, 4, 8, and then 12 becomes 10.
                    i = MaximumIndex;
                }

                // 'item' is not a UIElement. It could be anything.
                object item = ItemsSource[i];

                // convert the raw data point into a logical point of type (X,Y)
                // that we can use for placing the chart symbol. We can use the
                // logical point only for the chart symbol; the point is a logical
                // representation of the data as it exists on the drawing surface
                // coordinate system

                Point point;
                ChartSymbol symbol = this.GetChartSymbol(item, i, out point);

                this.PrepareDataPoint(symbol, i);

                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);

                // convert the logical point into a physical point within the drawing surface
                Point physical = ConvertLogicalToPhysicalPoint(point);

                // Only the first visited index becomes the start point of both figures; every
                // later index extends both polylines with the same physical point.
                if (i == MinimumIndex)
                {
                    // for the first point we want to set the start point and not add a line
                    figure.StartPoint = physical;
                    areaFigure.StartPoint = physical;
                }
                else
                {
                    // for all other points we simply add a point to the line
                    line.Points.Add(physical);
                    areaLine.Points.Add(physical);
                }

                // Symbols are placed only when a SymbolStyle is set, and SeriesBrush fills in only
                // the colors that the style left null.
                if (SymbolStyle != null)
                {
                    // set the style
                    symbol.Style = SymbolStyle;

                    // now by default the symbol's Background and BorderBrush properties
                    // will be null, so we are going to reset the colors to match the area
                    // color if they've not been set already.

                    if (symbol.Background == null && SeriesBrush != null)
                    {
                        symbol.Background = SeriesBrush;
                    }

                    if (symbol.BorderBrush == null && SeriesBrush != null)
                    {
                        symbol.BorderBrush = SeriesBrush;
                    }

                    // position the symbol on the chart canvas
                    Canvas.SetLeft(symbol, physical.X);
                    // The physical point becomes the symbol's left and top position on the Canvas.
                    Canvas.SetTop(symbol, physical.Y);

                    // add the symbol to the chart canvas
                    Canvas.Children.Add(symbol);
                }

                // see if we need a data label for this point
                AddDataLabel(i, _path.Stroke);

                // The break comes after the symbol and data label are added, so the final index is
                // fully drawn; each label receives the stroke resolved above, which may be null.
                if (i == MaximumIndex)
                {
                    break;
                }

                // make sure the largest and smallest data points are not skipped
                if (LargestDataIndex > 0 && LargestDataIndex > i && (i >= SmallestDataIndex || SmallestDataIndex > LargestDataIndex) && LargestDataIndex < i + IndexStep)
                {
                    // For example, with i at 0, IndexStep 5, SmallestDataIndex 0 and
                    // LargestDataIndex 3, the next index becomes 3 instead of 5; from 3 neither
                    // condition holds and the walk resumes at 8. An index of 0 is never treated as
                    // a detour target.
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

            // complete the area figure
            areaLine.Points.Add(ConvertLogicalToPhysicalPoint(new Point(maxX, 0)));
            // These two points form the closing edge: from the last data point down to (maxX, 0),
            // then across to (minX, 0), after which the closed figure returns to its start point;
            // X values spanning 2 to 9 add (9, 0) and then (2, 0) before conversion.
            areaLine.Points.Add(ConvertLogicalToPhysicalPoint(new Point(minX, 0)));
        }
    }
}
