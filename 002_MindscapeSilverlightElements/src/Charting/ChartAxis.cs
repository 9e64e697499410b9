/*
 * One axis of a chart. Minimum and Maximum hold the full range (set from the data while IsAuto is
 * true); ActualMinimum and ActualMaximum hold the visible range, which follows the full range when
 * that changes and which zooming and panning move on their own. Every change of the visible range,
 * and of the axis' length, raises AxisUpdated. Logical values map linearly onto a physical length;
 * a Horizontal axis (a Y axis) counts physical positions from the top. Tick labels are placed on
 * the template's label canvas and read through the value converter when one is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Provides an axis of a <see cref="Chart"/>.
    /// </summary>
    [TemplatePart(Name = "PART_LabelCanvas", Type = typeof(Canvas))]
    public class ChartAxis : Control
    {
        /// <summary>
        /// Identifies the Title dependency property
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof (string), typeof (ChartAxis), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the Minimum dependency property
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof (double), typeof (ChartAxis),
                                        new PropertyMetadata(0.0, OnMinimumChanged));

        /// <summary>
        /// Identifies the Maximum dependency property
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof (double), typeof (ChartAxis),
                                        new PropertyMetadata(0.0, OnMaximumChanged));

        /// <summary>
        /// Identifies the ActualMinimum dependency property
        /// </summary>
        public static readonly DependencyProperty ActualMinimumProperty =
            DependencyProperty.Register("ActualMinimum", typeof (double), typeof (ChartAxis),
                                        new PropertyMetadata(0.0, OnActualRangeChanged));

        /// <summary>
        /// Identifies the ActualMaximum dependency property
        /// </summary>
        public static readonly DependencyProperty ActualMaximumProperty =
            DependencyProperty.Register("ActualMaximum", typeof (double), typeof (ChartAxis),
                                        new PropertyMetadata(0.0, OnActualRangeChanged));

        /// <summary>
        /// Identifies the IsAuto dependency property
        /// </summary>
        public static readonly DependencyProperty IsAutoProperty =
            DependencyProperty.Register("IsAuto", typeof (bool), typeof (ChartAxis), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the Orientation dependency property
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof (Orientation), typeof (ChartAxis),
                                        new PropertyMetadata(Orientation.Vertical, OnOrientationChanged));

        /// <summary>
        /// Identifies the TitleVisibility dependency property
        /// </summary>
        public static readonly DependencyProperty TitleVisibilityProperty =
            DependencyProperty.Register("TitleVisibility", typeof (Visibility), typeof (ChartAxis),
                                        new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Identifies the ValueConverter dependency property
        /// </summary>
        public static readonly DependencyProperty ValueConverterProperty =
            DependencyProperty.Register("ValueConverter", typeof (IAxisValueConverter), typeof (ChartAxis),
                                        new PropertyMetadata(OnValueConverterChanged));

        /// <summary>
        /// Occurs when the visible range or the length changes
        /// </summary>
        public event EventHandler AxisUpdated;

        /// <summary>
        /// Occurs when the value converter changes
        /// </summary>
        public event EventHandler ValueConverterChanged;

        private Canvas _labelCanvas;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartAxis"/> class.
        /// </summary>
        public ChartAxis()
        {
            DefaultStyleKey = typeof (ChartAxis);
        }

        /// <summary>
        /// Gets or sets the title; a series picks an alternative Y axis by this title.
        /// </summary>
        public string Title
        {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the lower end of the full range
        /// </summary>
        public double Minimum
        {
            get { return (double) GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the upper end of the full range
        /// </summary>
        public double Maximum
        {
            get { return (double) GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the lower end of the visible range
        /// </summary>
        public double ActualMinimum
        {
            get { return (double) GetValue(ActualMinimumProperty); }
            set { SetValue(ActualMinimumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the upper end of the visible range
        /// </summary>
        public double ActualMaximum
        {
            get { return (double) GetValue(ActualMaximumProperty); }
            set { SetValue(ActualMaximumProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the series set the range from their data
        /// </summary>
        public bool IsAuto
        {
            get { return (bool) GetValue(IsAutoProperty); }
            set { SetValue(IsAutoProperty, value); }
        }

        /// <summary>
        /// Gets or sets the orientation: Vertical for an X axis, Horizontal for a Y axis
        /// </summary>
        public Orientation Orientation
        {
            get { return (Orientation) GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the visibility of the title
        /// </summary>
        public Visibility TitleVisibility
        {
            get { return (Visibility) GetValue(TitleVisibilityProperty); }
            set { SetValue(TitleVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating whether TitleVisibility was set explicitly, even to its default.
        /// </summary>
        internal bool TitleVisibilityChanged
        {
            get { return ReadLocalValue(TitleVisibilityProperty) != DependencyProperty.UnsetValue; }
        }

        /// <summary>
        /// Gets or sets the converter between data objects and axis positions
        /// </summary>
        public IAxisValueConverter ValueConverter
        {
            get { return (IAxisValueConverter) GetValue(ValueConverterProperty); }
            set { SetValue(ValueConverterProperty, value); }
        }

        private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartAxis) d).ActualMinimum = (double) e.NewValue;
        }

        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartAxis) d).ActualMaximum = (double) e.NewValue;
        }

        private static void OnActualRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var axis = (ChartAxis) d;
            axis.OnPositionsChanged();
            axis.OnAxisUpdated();
        }

        private void OnAxisUpdated()
        {
            EventHandler handler = AxisUpdated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChartAxis) d).OnPositionsChanged();
        }

        private static void OnValueConverterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var axis = (ChartAxis) d;
            axis.OnPositionsChanged();
            EventHandler handler = axis.ValueConverterChanged;
            if (handler != null) handler(axis, EventArgs.Empty);
        }

        /// <summary>
        /// Converts a logical value into a position along a physical length, 0 at ActualMinimum.
        /// </summary>
        public double ConvertLogicalToPhysical(double value, double length)
        {
            return (value - ActualMinimum)/(ActualMaximum - ActualMinimum)*length;
        }

        /// <summary>
        /// Converts a physical position into a logical value; a Horizontal axis counts the
        /// position from the top, so 0 there is ActualMaximum.
        /// </summary>
        public double ConvertPhysicalToLogical(double position, double length)
        {
            double fraction = position/length;
            if (Orientation == Orientation.Horizontal)
                fraction = 1 - fraction;
            return ActualMinimum + fraction*(ActualMaximum - ActualMinimum);
        }

        /// <summary>
        /// Converts a physical distance into a logical one.
        /// </summary>
        public double ConvertPhysicalToLogicalSize(double size, double length)
        {
            return size/length*(ActualMaximum - ActualMinimum);
        }

        /// <summary>
        /// Moves the visible range by a logical distance.
        /// </summary>
        public void Pan(double distance)
        {
            ActualMinimum += distance;
            ActualMaximum += distance;
        }

        /// <summary>
        /// Gets the axis position of a number, through the value converter when one is set.
        /// </summary>
        public double GetLogicalPosition(double value)
        {
            return ValueConverter != null ? ValueConverter.GetAxisPlotPosition(value) : value;
        }

        /// <summary>
        /// Gets the axis position of a data object; the series pass numbers to the overload above.
        /// Without a value converter only text that reads as a number has a position; anything
        /// else is placed at 0.
        /// </summary>
        public double GetLogicalPosition(object value)
        {
            if (ValueConverter != null)
                return ValueConverter.GetAxisPlotPosition(value);

            double result;
            return double.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        /// <summary>
        /// Gets the label text for an axis position: the value converter's data object there, or
        /// the position itself.
        /// </summary>
        public string GetLabel(double position)
        {
            return ValueConverter != null
                       ? Convert.ToString(ValueConverter.GetDataObjectAt(position))
                       : position.ToString();
        }

        /// <summary>
        /// Hooks the label canvas of the template, whose size drives the label layout.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (_labelCanvas != null)
                _labelCanvas.SizeChanged -= LabelCanvas_SizeChanged;
            _labelCanvas = GetTemplateChild("PART_LabelCanvas") as Canvas;
            if (_labelCanvas != null)
                _labelCanvas.SizeChanged += LabelCanvas_SizeChanged;
            OnPositionsChanged();
        }

        /// <summary>
        /// The label canvas runs the axis' length; a new length moves every position along it, as a
        /// new visible range does. Its size across follows the labels.
        /// </summary>
        private void LabelCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            OnPositionsChanged();
            if (Orientation == Orientation.Vertical ? e.WidthChanged : e.HeightChanged)
                OnAxisUpdated();
        }

        /// <summary>
        /// Lays the tick labels out again: about one per 80 pixels, at a round step, each centred
        /// on its position. The canvas is then sized across the axis to fit the labels.
        /// </summary>
        internal void OnPositionsChanged()
        {
            if (_labelCanvas == null)
                return;

            _labelCanvas.Children.Clear();
            bool isXAxis = Orientation == Orientation.Vertical;
            double length = isXAxis ? _labelCanvas.ActualWidth : _labelCanvas.ActualHeight;
            double range = ActualMaximum - ActualMinimum;
            if (length <= 0 || !(range > 0) || double.IsInfinity(range))
                return;

            double step = NumericalUtils.CalculateTickMarkSpacing(range/Math.Max(1, length/80));
            double thickness = 0;
            // The count bound stops the loop where a tick number too large for a double stops growing.
            for (double tick = Math.Ceiling(ActualMinimum/step); tick*step <= ActualMaximum && _labelCanvas.Children.Count < 1000; tick++)
            {
                var label = new TextBlock { Text = GetLabel(tick*step) };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double position = ConvertLogicalToPhysical(tick*step, length);
                if (isXAxis)
                {
                    Canvas.SetLeft(label, position - label.DesiredSize.Width/2);
                    thickness = Math.Max(thickness, label.DesiredSize.Height);
                }
                else
                {
                    Canvas.SetRight(label, 0);
                    Canvas.SetTop(label, length - position - label.DesiredSize.Height/2);
                    thickness = Math.Max(thickness, label.DesiredSize.Width);
                }
                _labelCanvas.Children.Add(label);
            }

            if (isXAxis)
                _labelCanvas.Height = thickness;
            else
                _labelCanvas.Width = thickness;
        }
    }
}
