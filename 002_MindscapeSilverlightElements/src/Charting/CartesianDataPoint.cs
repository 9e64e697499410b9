using System;
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// A data point on an X and a Y axis. XObject and YObject hold the item's values (series bind
    /// them through XBinding and YBinding) and raise XObjectChanged and YObjectChanged when they
    /// change; LogicalPoint is the position the series worked out from them.
    /// </summary>
    public class CartesianDataPoint : DataPoint
    {
        /// <summary>
        /// Identifies the XObject dependency property
        /// </summary>
        public static readonly DependencyProperty XObjectProperty =
            DependencyProperty.Register("XObject", typeof (object), typeof (CartesianDataPoint),
                                        new PropertyMetadata(OnXObjectChanged));

        /// <summary>
        /// Identifies the YObject dependency property
        /// </summary>
        public static readonly DependencyProperty YObjectProperty =
            DependencyProperty.Register("YObject", typeof (object), typeof (CartesianDataPoint),
                                        new PropertyMetadata(OnYObjectChanged));

        /// <summary>
        /// Occurs when XObject changes
        /// </summary>
        public event EventHandler XObjectChanged;

        /// <summary>
        /// Occurs when YObject changes
        /// </summary>
        public event EventHandler YObjectChanged;

        /// <summary>
        /// Gets or sets the X value
        /// </summary>
        public object XObject
        {
            get { return GetValue(XObjectProperty); }
            set { SetValue(XObjectProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Y value
        /// </summary>
        public object YObject
        {
            get { return GetValue(YObjectProperty); }
            set { SetValue(YObjectProperty, value); }
        }

        /// <summary>
        /// Gets the position in axis units
        /// </summary>
        public Point LogicalPoint { get; internal set; }

        private static void OnXObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataPoint = (CartesianDataPoint) d;
            if (dataPoint.XObjectChanged != null) dataPoint.XObjectChanged(dataPoint, EventArgs.Empty);
        }

        private static void OnYObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataPoint = (CartesianDataPoint) d;
            if (dataPoint.YObjectChanged != null) dataPoint.YObjectChanged(dataPoint, EventArgs.Empty);
        }
    }
}
