/*
 * Holds the per-day state that a calendar day button binds to: the date, whether it is in the
 * displayed month, and whether it is visible, selected or highlighted as today. Changes to the
 * mutable flags go through the base class's Set with the property's name. IsInSameMonth is fixed
 * when the model is built.
 */
using System;

namespace Mindscape.SilverlightElements.Internal
{
  public class MultiCalendarDayModel : ViewModelBase
  {
    private bool _isHighlightedAsToday;
    private bool _isVisible;
    private DateTime _date;
    private bool _isSelected;

    internal MultiCalendarDayModel(DateTime date, bool isInSameMonth, bool isVisible)
    {
      // Only the date part is kept, so the date compares equal to other whole-day values.
      Date = date.Date;
      IsInSameMonth = isInSameMonth;
      IsVisible = isVisible;
    }

    public DateTime Date
    {
      get
      {
        return _date;
      }

      private set
      {
        Set(ref _date, value, "Date");
      }
    }

    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }

      // Only code in this assembly can change selection, so the selected state follows whatever
      // the calendar's logic decides.
      internal set
      {
        Set(ref _isSelected, value, "IsSelected");
      }
    }

    public bool IsHighlightedAsToday
    {
      get
      {
        return _isHighlightedAsToday;
      }

      internal set
      {
        Set(ref _isHighlightedAsToday, value, "IsHighlightedAsToday");
      }
    }

    public bool IsInSameMonth { get; private set; }

    public bool IsVisible
    {
      get
      {
        return _isVisible;
      }

      internal set
      {
        Set(ref _isVisible, value, "IsVisible");
      }
    }
  }
}
