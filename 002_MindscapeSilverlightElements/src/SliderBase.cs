/*
 * The range, steps and tick marks of a slider. Tick marks fall every TickSpacing from Minimum up
 * to Maximum; TickPositions gives them in pixels along RootElement, whose ends keep ExtraSpacing
 * free, for the template to draw. A subclass raises PropertyChanged for TickPositions whenever
 * its layout changes; changes to Minimum, Maximum and TickSpacing raise it here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
    public abstract class SliderBase : Control, INotifyPropertyChanged
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(SliderBase), new PropertyMetadata(Orientation.Horizontal, (d, e) => ((SliderBase)d).OnOrientationChanged()));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(SliderBase), new PropertyMetadata(0.0, (d, e) => ((SliderBase)d).OnMinimumChanged(e)));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(SliderBase), new PropertyMetadata(10.0, (d, e) => ((SliderBase)d).OnMaximumChanged(e)));

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(double), typeof(SliderBase), new PropertyMetadata(0.1));

        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register("LargeChange", typeof(double), typeof(SliderBase), new PropertyMetadata(1.0));

        public static readonly DependencyProperty TickSpacingProperty =
            DependencyProperty.Register("TickSpacing", typeof(double), typeof(SliderBase), new PropertyMetadata(1.0, (d, e) => ((SliderBase)d).OnTickSpacingChanged(e)));

        public static readonly DependencyProperty SnapToTickMarksProperty =
            DependencyProperty.Register("SnapToTickMarks", typeof(bool), typeof(SliderBase), new PropertyMetadata(false, (d, e) => ((SliderBase)d).OnSnapToTickMarksChanged()));

        public static readonly DependencyProperty IsInstantMoveEnabledProperty =
            DependencyProperty.Register("IsInstantMoveEnabled", typeof(bool), typeof(SliderBase), new PropertyMetadata(false));

        public static readonly DependencyProperty IsMouseWheelEnabledProperty =
            DependencyProperty.Register("IsMouseWheelEnabled", typeof(bool), typeof(SliderBase), new PropertyMetadata(true));

        public event PropertyChangedEventHandler PropertyChanged;

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double SmallChange
        {
            get { return (double)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }

        public double LargeChange
        {
            get { return (double)GetValue(LargeChangeProperty); }
            set { SetValue(LargeChangeProperty, value); }
        }

        public double TickSpacing
        {
            get { return (double)GetValue(TickSpacingProperty); }
            set { SetValue(TickSpacingProperty, value); }
        }

        public bool SnapToTickMarks
        {
            get { return (bool)GetValue(SnapToTickMarksProperty); }
            set { SetValue(SnapToTickMarksProperty, value); }
        }

        /// <summary>
        /// When true, a click beside the thumb moves the thumb to the click rather than by
        /// LargeChange.
        /// </summary>
        public bool IsInstantMoveEnabled
        {
            get { return (bool)GetValue(IsInstantMoveEnabledProperty); }
            set { SetValue(IsInstantMoveEnabledProperty, value); }
        }

        public bool IsMouseWheelEnabled
        {
            get { return (bool)GetValue(IsMouseWheelEnabledProperty); }
            set { SetValue(IsMouseWheelEnabledProperty, value); }
        }

        /// <summary>
        /// The pixel offsets of the tick marks along RootElement; empty before the template is
        /// laid out or while TickSpacing is not positive.
        /// </summary>
        public IList<double> TickPositions
        {
            get
            {
                var positions = new List<double>();
                FrameworkElement root = RootElement;
                double range = Maximum - Minimum;
                if (root == null || TickSpacing <= 0 || range <= 0)
                {
                    return positions;
                }
                double length = (Orientation == Orientation.Horizontal ? root.ActualWidth : root.ActualHeight) - 2 * ExtraSpacing;
                for (int i = 0; i * TickSpacing <= range; i++)
                {
                    double offset = ExtraSpacing + i * TickSpacing / range * length;
                    // A vertical slider's values grow upwards.
                    positions.Add(Orientation == Orientation.Horizontal ? offset : root.ActualHeight - offset);
                }
                return positions;
            }
        }

        protected abstract FrameworkElement RootElement { get; }

        /// <summary>
        /// The pixels kept free at each end of RootElement before the first and after the last
        /// tick mark.
        /// </summary>
        protected abstract double ExtraSpacing { get; }

        /// <summary>
        /// Returns the tick mark nearest the value, or the value itself while TickSpacing is not
        /// positive.
        /// </summary>
        protected double GetClosestTickMark(double value)
        {
            if (TickSpacing <= 0)
            {
                return value;
            }
            return Minimum + Math.Round((value - Minimum) / TickSpacing) * TickSpacing;
        }

        protected virtual void OnOrientationChanged()
        {
        }

        protected virtual void OnSnapToTickMarksChanged()
        {
        }

        protected virtual void OnMinimumChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("TickPositions");
        }

        protected virtual void OnMaximumChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("TickPositions");
        }

        protected virtual void OnTickSpacingChanged(DependencyPropertyChangedEventArgs e)
        {
            OnPropertyChanged("TickPositions");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
