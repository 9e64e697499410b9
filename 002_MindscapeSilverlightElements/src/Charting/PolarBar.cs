/*
 * Builds the outline of one polar-chart bar as a closed path and exposes it for binding. A caller
 * passes the bar's outer radius, the radius of the bar stacked below it and the bar's angular
 * width to UpdatePathData. That method builds either a pie slice or a ring segment, stores it
 * through the private PathData setter and resizes the element. The setter raises PropertyChanged,
 * so views bound to PathData read the new shape.
 */
namespace Mindscape.SilverlightElements.Charting {
    public class PolarBar : PolarDataPoint, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Assigned only through PathData's setter, and stays null until UpdatePathData first runs
        /// with a non-NaN angle.
        /// </summary>
        private System.Windows.Media.PathGeometry _geometry;
        public PolarBar() {
            // Makes the default template lookup use PolarBar as the style key.
            base.DefaultStyleKey = typeof(PolarBar);
        }

        /// <summary>
        /// Chains to the public constructor so the style key is set before the data item becomes
        /// the DataContext.
        /// </summary>
        internal PolarBar(object data)
            : this() {
            base.DataContext = data;
        }

        public System.Windows.Media.PathGeometry PathData {
            get {
                // Every read passes the stored field through GeometryUtils.ClonePathGeometry
                // instead of handing out the field itself.
                return GeometryUtils.ClonePathGeometry(_geometry);
            }
            private set {
                _geometry = value;
                OnPropertyChanged("PathData");
            }
        }

        /// <summary>
        /// Y values from GetPosition are subtracted from currentHeight, so the top of the element
        /// is the outer edge and the bar's centre line is x = 0, with its edges mirrored at plus
        /// and minus X.
        /// </summary>
        internal void UpdatePathData(double currentHeight, double previousHeight, double barWidthAngle) {
            // A NaN angle leaves the geometry, Width and Height unchanged.
            if (!double.IsNaN(barWidthAngle)) {
                // For example, outer 100 and inner 40 give 60. With inner 0 the start point (0,
                // 100) is the polar centre.
                double startHeight = currentHeight - previousHeight;
                System.Windows.Media.PathGeometry pg = new System.Windows.Media.PathGeometry();
                System.Windows.Media.PathFigure pf = new System.Windows.Media.PathFigure() { IsClosed = true, IsFilled = true, StartPoint = new System.Windows.Point(0, startHeight) };
                System.Windows.Point currentPoint = GeometryUtils.GetPosition(barWidthAngle / 2.0, currentHeight);
                // An exact zero inner radius means the bar starts at the centre, so it is a pie
                // slice with two straight edges and one arc.
                if (previousHeight == 0) {
                    // Outer begin point.
                    System.Windows.Media.LineSegment lineSegment1 = new System.Windows.Media.LineSegment() { Point = new System.Windows.Point(-currentPoint.X, currentHeight - currentPoint.Y) };
                    // Outer arc.
                    System.Windows.Media.ArcSegment outerArcSegment = new System.Windows.Media.ArcSegment() { Size = new System.Windows.Size(currentHeight, currentHeight), RotationAngle = barWidthAngle, IsLargeArc = false, SweepDirection = System.Windows.Media.SweepDirection.Clockwise, Point = new System.Windows.Point(currentPoint.X, currentHeight - currentPoint.Y) };
                    // Inner point.
                    System.Windows.Media.LineSegment lineSegment2 = new System.Windows.Media.LineSegment() { Point = new System.Windows.Point(0, startHeight) };
                    // Combine segments to path figure.
                    pf.Segments.Add(lineSegment1);
                    pf.Segments.Add(outerArcSegment);
                    pf.Segments.Add(lineSegment2);
                } else {
                    // Inner arc point.
                    System.Windows.Point previousPoint = GeometryUtils.GetPosition(barWidthAngle / 2.0, previousHeight);
                    // Replaces the provisional start point with the right end of the inner arc.
                    pf.StartPoint = new System.Windows.Point(previousPoint.X, currentHeight - previousPoint.Y);
                    // Inner arc.
                    System.Windows.Media.ArcSegment innerArcSegment = new System.Windows.Media.ArcSegment() { Size = new System.Windows.Size(previousHeight, previousHeight), RotationAngle = barWidthAngle, IsLargeArc = false, SweepDirection = System.Windows.Media.SweepDirection.Counterclockwise, Point = new System.Windows.Point(-previousPoint.X, currentHeight - previousPoint.Y) };
                    // Outer begin point.
                    System.Windows.Media.LineSegment lineSegment1 = new System.Windows.Media.LineSegment() { Point = new System.Windows.Point(-currentPoint.X, currentHeight - currentPoint.Y) };
                    // Outer arc.
                    System.Windows.Media.ArcSegment outerArcSegment = new System.Windows.Media.ArcSegment() { Size = new System.Windows.Size(currentHeight, currentHeight), RotationAngle = barWidthAngle, IsLargeArc = false, SweepDirection = System.Windows.Media.SweepDirection.Clockwise, Point = new System.Windows.Point(currentPoint.X, currentHeight - currentPoint.Y) };
                    // Inner point.
                    System.Windows.Media.LineSegment lineSegment2 = new System.Windows.Media.LineSegment() { Point = new System.Windows.Point(previousPoint.X, currentHeight - previousPoint.Y) };
                    // Combine segments to path figure.
                    pf.Segments.Add(innerArcSegment);
                    // The segments trace the ring: inner arc right to left, outward along the left
                    // edge, outer arc left to right, then inward. IsClosed joins the end back to
                    // the start.
                    pf.Segments.Add(lineSegment1);
                    pf.Segments.Add(outerArcSegment);
                    pf.Segments.Add(lineSegment2);
                    // Height reaches from the outer edge down to the inner arc's end points, plus
                    // one.
                    Height = currentHeight - previousPoint.Y + 1;
                }
                pg.Figures.Add(pf);
                PathData = pg;
                // The wedge spans from -X to X. The result is clamped so a negative X yields zero.
                Width = System.Math.Max(0, currentPoint.X * 2.0);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName) {
            // Copies the delegate so a handler removed after the null check cannot cause a null
            // invocation.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
