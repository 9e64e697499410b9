using System;
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Provides data for the mouse events of a <see cref="Chart"/>.
    /// </summary>
    public class ChartMouseEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChartMouseEventArgs"/> class.
        /// </summary>
        public ChartMouseEventArgs(Point physicalPoint, Point logicalPoint, Point constrainedLogicalPoint,
                                   bool isMouseDown, bool isMouseOver)
        {
            PhysicalPoint = physicalPoint;
            LogicalPoint = logicalPoint;
            ConstrainedLogicalPoint = constrainedLogicalPoint;
            IsMouseDown = isMouseDown;
            IsMouseOver = isMouseOver;
        }

        /// <summary>
        /// Gets the pointer position on the chart canvas
        /// </summary>
        public Point PhysicalPoint { get; private set; }

        /// <summary>
        /// Gets the pointer position in axis units
        /// </summary>
        public Point LogicalPoint { get; private set; }

        /// <summary>
        /// Gets the pointer position in axis units, clamped to the visible ranges of the axes
        /// </summary>
        public Point ConstrainedLogicalPoint { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the left button is down
        /// </summary>
        public bool IsMouseDown { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the pointer is over the chart
        /// </summary>
        public bool IsMouseOver { get; private set; }
    }
}
