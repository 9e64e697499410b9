using System.Windows.Media;
using System.Windows.Shapes;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Provides geometry helpers for the series.
    /// </summary>
    internal static class GeometryUtils
    {
        /// <summary>
        /// Builds a path of one figure made of the given segment; the caller sets the figure's
        /// start point.
        /// </summary>
        internal static Path BuildPath(PolyLineSegment segment, out PathFigure figure)
        {
            figure = new PathFigure();
            figure.Segments.Add(segment);

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            return new Path { Data = geometry };
        }
    }
}
