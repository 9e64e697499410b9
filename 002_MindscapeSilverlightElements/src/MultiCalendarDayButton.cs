/*
 * Forwards left-button down, left-button up, mouse-enter and mouse-move on a calendar day button
 * to the nearest MultiCalendar ancestor, and carries that day's model in the bindable Day
 * property. The calendar reference is looked up only when the template is applied. Until then,
 * mouse input is handled by the base Button alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mindscape.SilverlightElements.Internal;

namespace Mindscape.SilverlightElements
{
  public class MultiCalendarDayButton : Button
  {
    public static readonly DependencyProperty DayProperty =
      DependencyProperty.Register(
        "Day",
        typeof (MultiCalendarDayModel),
        typeof (MultiCalendarDayButton),
        new PropertyMetadata(OnDayChanged));

    /// <summary>
    /// Set in OnApplyTemplate. It stays null if the button is not inside a MultiCalendar, and every
    /// forwarding call checks for that.
    /// </summary>
    private MultiCalendar _calendar;

    public MultiCalendarDayButton()
    {
    }

    public MultiCalendarDayModel Day
    {
      get { return (MultiCalendarDayModel)GetValue(DayProperty); }
      set { SetValue(DayProperty, value); }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      // The base Button runs first, so its own pressed-state handling happens before the calendar
      // sees the press.
      base.OnMouseLeftButtonDown(e);

      if (_calendar != null)
      {
        _calendar.OnDayButtonMouseDown(this);
      }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);

      if (_calendar != null)
      {
        _calendar.OnDayButtonMouseUp(this);
      }
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
      base.OnMouseEnter(e);

      if (_calendar != null)
      {
        _calendar.OnDayButtonMouseEnter(this);
      }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      if (_calendar != null)
      {
        _calendar.OnDayButtomMouseMove(this);
      }
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      // The search runs again on each template application, so a re-templated button picks up its
      // current ancestor calendar.
      _calendar = VisualTreeUtils.FindAncestor<MultiCalendar>(this);
    }

    private static void OnDayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((MultiCalendarDayButton)d).OnDayChanged();
    }

    private void OnDayChanged()
    {
    }
  }
}
