using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// A point series joined by a line, styled by LineStyle and DashArray, and the base of the area
    /// series. It draws through data sampling: only the items inside the visible X range, thinned
    /// to about 400.
    /// </summary>
    public abstract class LineAreaSeriesBase : PointSeriesBase
    {
        /// <summary>
        /// Identifies the LineStyle dependency property
        /// </summary>
        public static readonly DependencyProperty LineStyleProperty =
            DependencyProperty.Register("LineStyle", typeof (Style), typeof (LineAreaSeriesBase),
                                        new PropertyMetadata(OnLookChanged));

        /// <summary>
        /// Identifies the DashArray dependency property
        /// </summary>
        public static readonly DependencyProperty DashArrayProperty =
            DependencyProperty.Register("DashArray", typeof (DoubleCollection), typeof (LineAreaSeriesBase),
                                        new PropertyMetadata(OnLookChanged));

        /// <summary>
        /// Gets or sets the style of the line path
        /// </summary>
        public Style LineStyle
        {
            get { return (Style) GetValue(LineStyleProperty); }
            set { SetValue(LineStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the dash pattern of the line
        /// </summary>
        public DoubleCollection DashArray
        {
            get { return (DoubleCollection) GetValue(DashArrayProperty); }
            set { SetValue(DashArrayProperty, value); }
        }

        /// <summary>
        /// Gets the line path of the last build, or null
        /// </summary>
        internal virtual Path LinePath
        {
            get { return null; }
        }

        protected override bool SupportsDataSampling
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the logical Y of the drawn line at a logical X, or NaN off the line.
        /// </summary>
        public virtual double GetY(double x)
        {
            PathGeometry geometry = LinePath == null ? null : LinePath.Data as PathGeometry;
            if (geometry == null)
                return double.NaN;

            PathFigure figure = geometry.Figures[0];
            double target = XAxis.ConvertLogicalToPhysical(x, Canvas.ActualWidth);
            Point low = figure.StartPoint;
            foreach (Point high in ((PolyLineSegment) figure.Segments[0]).Points)
            {
                if (low.X <= target && target <= high.X && low.X < high.X)
                {
                    double y = low.Y + (target - low.X)*(high.Y - low.Y)/(high.X - low.X);
                    return YAxis.ConvertPhysicalToLogical(y, Canvas.ActualHeight);
                }
                low = high;
            }
            return double.NaN;
        }

        /// <summary>
        /// Gets the fill of the area under the line: a solid series colour fades from alpha 119 at
        /// the top to 209 at the bottom; any other series brush is used as it is.
        /// </summary>
        internal Brush GetAreaBrush()
        {
            var solid = SeriesBrush as SolidColorBrush;
            if (solid == null)
                return SeriesBrush;

            Color color = solid.Color;
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Color.FromArgb(119, color.R, color.G, color.B) });
            brush.GradientStops.Add(new GradientStop { Offset = 1, Color = Color.FromArgb(209, color.R, color.G, color.B) });
            return brush;
        }
    }
}
