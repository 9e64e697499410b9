using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
  public class SplitButton : Button
  {
    public static readonly DependencyProperty IsDropDownOpenProperty =
      DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(SplitButton), null);

    readonly ObservableCollection<object> _dropDownItems = new ObservableCollection<object>();

    public SplitButton()
    {
      DefaultStyleKey = typeof(SplitButton);
      LicensingUtils.NotifyTrialVersion();
      // In WPF the Click of the template's drop-down toggle, or of a drop-down item, bubbles up to
      // this button; only this button's own Click goes on to its Click handlers.
      AddHandler(ClickEvent, new RoutedEventHandler((sender, e) => e.Handled = e.OriginalSource != this));
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
      base.OnLostFocus(e);
      IsDropDownOpen = false;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      IsDropDownOpen = false;
    }

    public bool IsDropDownOpen
    {
      get
      {
        return (bool)GetValue(IsDropDownOpenProperty);
      }
      set
      {
        SetValue(IsDropDownOpenProperty, value);
      }
    }

    public ObservableCollection<object> DropDownItems
    {
      get
      {
        return _dropDownItems;
      }
    }
  }
}
