/*
 * Turns a numeric Value between Minimum and Maximum into the thumb position inside a templated
 * horizontal or vertical root grid, and turns drags, track-button clicks, arrow keys and the mouse
 * wheel back into Value changes. Every input path goes through the private SetValue(double), which
 * snaps to tick marks when asked and then clamps, so Value stays in range. Changing Value, the
 * range, the tick spacing or the control size re-runs UpdateControlPositions, which sizes one
 * track button so the thumb sits in the right place. Template parts are looked up again whenever
 * the template or Orientation changes, and handlers move from the old parts to the new ones.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
  public class Slider : SliderBase
  {
    /// <summary>
    /// Registered with a change callback, so every assignment to Value is coerced by
    /// OnValueChanged, whether it comes from code, a binding or the input handlers.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register("Value", typeof(double), typeof(Slider), new PropertyMetadata(OnValueChanged));

    private Thumb _thumb;
    private RepeatButton _largeIncreaseButton;
    private RepeatButton _largeDecreaseButton;
    private Grid _root;
    /// <summary>
    /// Unsnapped running value during a thumb drag. It starts at Value in Thumb_DragStarted and
    /// collects each delta, so moves smaller than a tick spacing add up instead of being rounded
    /// back to the same tick every time.
    /// </summary>
    private double _actualValue;
    /// <summary>
    /// Pointer position relative to the thumb while over a track button, read by the instant-move
    /// clicks. It is reset to (0, 0) after each such click, so a held RepeatButton adds nothing
    /// more until the pointer moves again.
    /// </summary>
    private Point _mouseOverPoint;
    /// <summary>
    /// True until AfterLoaded runs. While it is set, OnValueChanged skips coercion, so a Value
    /// assigned before Minimum, Maximum or TickSpacing is not clamped against their earlier values.
    /// </summary>
    private bool _loading = true;

    public Slider()
    {
      DefaultStyleKey = typeof(Slider);
      LicensingUtils.NotifyTrialVersion();
      MouseWheel += Slider_MouseWheel;
      KeyDown += Slider_KeyDown;
      SizeChanged += Slider_SizeChanged;
      // Queued on the dispatcher so it runs after the constructor returns and the initial property
      // values have been set.
      Dispatcher.BeginInvoke(AfterLoaded);
    }

    private void AfterLoaded()
    {
      SetValue(Value);
      _loading = false;
    }

    private void Slider_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateControlPositions();
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      SetupParts();
    }

    private void SetupParts()
    {
      // Unhooks the current parts first, since this also runs on an Orientation change and the old
      // parts would otherwise keep changing the value.
      RemoveEventHandlers();
      AcquireParts();
      AttachEventHandlers();
      // Deferred so it runs after this call, once layout may have given the new root grid its
      // actual size.
      Dispatcher.BeginInvoke(UpdateControlPositions);
    }


    private void AcquireParts()
    {
      // Direction stays Horizontal, and _root keeps its old value, when the template lacks either
      // root grid.
      string direction = "Horizontal";

      var hr = GetTemplateChild("PART_HorizontalRoot") as Grid;
      var vr = GetTemplateChild("PART_VerticalRoot") as Grid;
      if (hr != null && vr != null)
      {
        if (Orientation == Orientation.Vertical)
        {
          direction = "Vertical";
          hr.Visibility = System.Windows.Visibility.Collapsed;
          vr.Visibility = System.Windows.Visibility.Visible;
          _root = vr;
        }
        else
        {
          vr.Visibility = System.Windows.Visibility.Collapsed;
          hr.Visibility = System.Windows.Visibility.Visible;
          _root = hr;
        }
      }
      _largeDecreaseButton = GetTemplateChild("PART_" + direction + "LargeDecreaseButton") as RepeatButton;
      _thumb = GetTemplateChild("PART_" + direction + "Thumb") as Thumb;
      _largeIncreaseButton = GetTemplateChild("PART_" + direction + "LargeIncreaseButton") as RepeatButton;
    }

    private void RemoveEventHandlers()
    {
      if (_thumb != null)
      {
        _thumb.DragStarted -= Thumb_DragStarted;
        _thumb.DragDelta -= Thumb_DragDelta;
      }
      if (_largeDecreaseButton != null)
      {
        _largeDecreaseButton.Click -= LargeDecreaseButton_Click;
        _largeDecreaseButton.MouseMove -= RepeatButton_MouseMove;
        _largeDecreaseButton.MouseEnter -= RepeatButton_MouseMove;
      }
      if (_largeIncreaseButton != null)
      {
        _largeIncreaseButton.Click -= LargeIncreaseButton_Click;
        _largeIncreaseButton.MouseMove -= RepeatButton_MouseMove;
        _largeIncreaseButton.MouseEnter -= RepeatButton_MouseMove;
      }
    }

    private void AttachEventHandlers()
    {
      if (_thumb != null)
      {
        _thumb.DragStarted += Thumb_DragStarted;
        _thumb.DragDelta += Thumb_DragDelta;
      }
      if (_largeDecreaseButton != null)
      {
        _largeDecreaseButton.Click += LargeDecreaseButton_Click;
        _largeDecreaseButton.MouseMove += RepeatButton_MouseMove;
        _largeDecreaseButton.MouseEnter += RepeatButton_MouseMove;
      }
      if (_largeIncreaseButton != null)
      {
        _largeIncreaseButton.Click += LargeIncreaseButton_Click;
        _largeIncreaseButton.MouseMove += RepeatButton_MouseMove;
        _largeIncreaseButton.MouseEnter += RepeatButton_MouseMove;
      }
    }

    private void LargeIncreaseButton_Click(object sender, RoutedEventArgs e)
    {
      if (IsInstantMoveEnabled)
      {
        // Example: with a range of 0..100 over a 200-pixel root and the pointer 50 pixels right of
        // the thumb, amount is 25. Vertically the Y offset is negated because screen Y grows
        // downward.
        double amount = ConvertPhysicalToLogical(Orientation == Orientation.Horizontal ? _mouseOverPoint.X : -_mouseOverPoint.Y);
        SetValue(Value + amount);
        _mouseOverPoint = new Point(0, 0);
      }
      else
      {
        double largeChange = LargeChange;
        if (SnapToTickMarks)
        {
          // Taking the larger of TickSpacing and LargeChange keeps a step from being snapped back
          // to the tick it started on. For example, TickSpacing 10 and LargeChange 3 give a step
          // of 10.
          largeChange = Math.Max(TickSpacing, LargeChange);
        }
        SetValue(Value + largeChange);
      }
    }

    private void RepeatButton_MouseMove(object sender, MouseEventArgs e)
    {
      _mouseOverPoint = e.GetPosition(_thumb);
    }

    private void LargeDecreaseButton_Click(object sender, RoutedEventArgs e)
    {
      if (IsInstantMoveEnabled)
      {
        // Adding, not subtracting, relies on the sign of the pointer offset: a pointer left of the
        // thumb gives a negative X and so lowers Value.
        double amount = ConvertPhysicalToLogical(Orientation == Orientation.Horizontal ? _mouseOverPoint.X : -_mouseOverPoint.Y);
        SetValue(Value + amount);
        _mouseOverPoint = new Point(0, 0);
      }
      else
      {
        double largeChange = LargeChange;
        if (SnapToTickMarks)
        {
          largeChange = Math.Max(TickSpacing, LargeChange);
        }
        SetValue(Value - largeChange);
      }
    }

    private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
      double amount = ConvertPhysicalToLogical(Orientation == Orientation.Horizontal ? e.HorizontalChange : -e.VerticalChange);
      _actualValue += amount;
      SetValue(_actualValue);
    }

    private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
    {
      _actualValue = Value;
    }

    private void Slider_KeyDown(object sender, KeyEventArgs e)
    {
      double change = SmallChange;
      if (SnapToTickMarks)
      {
        change = Math.Max(TickSpacing, SmallChange);
      }

      // Handled, or WPF's keyboard navigation moves the focus on with the same arrow key.
      if (e.Key == Key.Right || e.Key == Key.Up)
      {
        SetValue(Value + change);
        e.Handled = true;
      }
      else if (e.Key == Key.Left || e.Key == Key.Down)
      {
        SetValue(Value - change);
        e.Handled = true;
      }
    }

    private void Slider_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      if (IsMouseWheelEnabled)
      {
        double change = SmallChange;
        if (SnapToTickMarks)
        {
          change = Math.Max(TickSpacing, SmallChange);
        }
        // A zero Delta leaves Value alone.
        if (e.Delta > 0)
        {
          SetValue(Value + change);
        }
        else if (e.Delta < 0)
        {
          SetValue(Value - change);
        }
      }
    }

    /// <summary>
    /// Scales a pixel distance along the track by (Maximum - Minimum) divided by the root's length,
    /// using _root from AcquireParts. For example, a range of 0..100 over 200 pixels gives 0.5 per
    /// pixel.
    /// </summary>
    private double ConvertPhysicalToLogical(double physical)
    {
      double absRange = Maximum - Minimum;
      double physicalRange = (Orientation == Orientation.Horizontal) ? _root.ActualWidth : _root.ActualHeight;
      double ratio = absRange / physicalRange;
      return (physical * ratio);
    }

    private void UpdateControlPositions()
    {
      if (_root != null)
      {
        double absRange = Maximum - Minimum;
        double physicalRange = (Orientation == Orientation.Horizontal) ? _root.ActualWidth : _root.ActualHeight;

        if (Orientation == Orientation.Horizontal)
          physicalRange = _root.ActualWidth;
        else
          physicalRange = _root.ActualHeight;

        // Example: Value 25 in 0..100 gives a ratio of 0.25. On a 200-pixel root the decrease
        // button becomes 50 wide horizontally, or the increase button 150 high vertically. An
        // empty range gives a ratio of 0.
        double physicalOffset = (Value - Minimum);
        double physicalRatio = absRange == 0 ? 0 : physicalOffset / absRange;


        if (Orientation == Orientation.Horizontal)
          _largeDecreaseButton.Width = (physicalRange * physicalRatio);
        else
          _largeIncreaseButton.Height = physicalRange - (physicalRange * physicalRatio);

        // Raises a change for TickPositions, whose layout follows the same root size and range.
        OnPropertyChanged("TickPositions");
      }
    }

    /// <summary>
    /// Snapping comes before clamping, so a snapped value past either end is still pulled back to
    /// Minimum or Maximum.
    /// </summary>
    private void SetValue(double newValue)
    {
      if (SnapToTickMarks)
      {
        newValue = GetClosestTickMark(newValue);
      }

      if (newValue < Minimum)
      {
        newValue = Minimum;
      }
      else if (newValue > Maximum)
      {
        newValue = Maximum;
      }
      Value = newValue;
    }

    public double Value
    {
      get { return (double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((Slider)d).OnValueChanged();
    }

    private void OnValueChanged()
    {
      if (!_loading)
      {
        // Reassigns the coerced value. A dependency property raises no change when the new value
        // equals the old one, so the recursion stops once coercion leaves the value unchanged.
        SetValue(Value);
      }
      UpdateControlPositions();
    }

    protected override void OnSnapToTickMarksChanged()
    {
      SetValue(Value);
    }

    protected override void OnOrientationChanged()
    {
      SetupParts();
    }

    protected override void OnMinimumChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnMinimumChanged(e);
      if (Value < Minimum)
      {
        Value = Minimum;
      }
      UpdateControlPositions();
    }

    protected override void OnMaximumChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnMaximumChanged(e);
      if (Value > Maximum)
      {
        Value = Maximum;
      }
      UpdateControlPositions();
    }

    protected override void OnTickSpacingChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnTickSpacingChanged(e);
      SetValue(Value);
      UpdateControlPositions();
    }

    /// <summary>
    /// The root grid for the current orientation, or null before a template with both root grids is
    /// applied.
    /// </summary>
    protected override FrameworkElement RootElement
    {
      get
      {
        return _root;
      }
    }

    protected override double ExtraSpacing
    {
      get
      {
        return 0;
      }
    }
  }
}
