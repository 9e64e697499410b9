/*
 * Serves as the base for time picker controls: derived classes supply Increase and Decrease, which
 * this class exposes as IncreaseCommand and DecreaseCommand and also runs on the Up and Down keys.
 * It switches between the Normal and MouseOver visual states as the pointer enters and leaves, and
 * closes the drop-down when focus leaves. While the template's PART_Popup is open, its content is
 * wrapped in a Canvas together with four large transparent canvases around the control, so a left
 * click outside the drop-down closes it. When the popup closes, the wrapper is taken apart and the
 * original content is put back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
  [TemplateVisualState(Name = "Normal", GroupName = "CommonStates")]
  [TemplateVisualState(Name = "MouseOver", GroupName = "CommonStates")]
  public abstract class TimePickerBase : Control
  {
    ICommand _increaseCommand;
    ICommand _decreaseCommand;

    public static readonly DependencyProperty IsDropDownOpenProperty =
      DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(TimePickerBase), null);

    public static readonly DependencyProperty ChangeProperty =
      DependencyProperty.Register("Change", typeof(TimeSpan), typeof(TimePickerBase), new PropertyMetadata(new TimeSpan(0, 0, 0)));

    public static readonly DependencyProperty IsUpDownVisibleProperty =
      DependencyProperty.Register("IsUpDownVisible", typeof(bool), typeof(TimePickerBase), new PropertyMetadata(false));

    public static readonly DependencyProperty IsDropDownToggleVisibleProperty =
      DependencyProperty.Register("IsDropDownToggleVisible", typeof(bool), typeof(TimePickerBase), new PropertyMetadata(true));

    public abstract void Increase();
    public abstract void Decrease();

    public TimePickerBase()
    {
      // The commands are created once and wrap the abstract methods, so a template bound to them
      // calls the derived class's implementation.
      _increaseCommand = new DelegateCommand(Increase);
      _decreaseCommand = new DelegateCommand(Decrease);
      KeyDown += TimePickerBase_KeyDown;
      LostFocus += TimePickerBase_LostFocus;
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      VisualStateManager.GoToState(this, "MouseOver", true);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      VisualStateManager.GoToState(this, "Normal", true);
    }

    void TimePickerBase_LostFocus(object sender, RoutedEventArgs e)
    {
      IsDropDownOpen = false;
    }

    void TimePickerBase_KeyDown(object sender, KeyEventArgs e)
    {
      // Other keys fall through without effect.
      switch (e.Key)
      {
        case System.Windows.Input.Key.Up:
          Increase();
          break;
        case System.Windows.Input.Key.Down:
          Decrease();
          break;
      }
    }

    Popup _popup;
    /// <summary>
    /// The popup's own content, saved when the popup opens so Popup_Closed can restore it.
    /// </summary>
    UIElement _popupElement;

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      _popup = GetTemplateChild("PART_Popup") as Popup;
      if (_popup != null)
      {
        _popup.Opened += Popup_Opened;
        _popup.Closed += Popup_Closed;
      }
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
      if (_popup != null && _popupElement != null)
      {
        Canvas popupCanvas = _popup.Child as Canvas;
        UIElement oldElement = null;
        // Five children is the layout Popup_Opened builds: four click-catching canvases plus the
        // saved content.
        if (popupCanvas != null && popupCanvas.Children.Count == 5)
        {
          foreach (UIElement ce in popupCanvas.Children)
          {
            Canvas subCanvas = ce as Canvas;
            if (subCanvas != null)
            {
              subCanvas.MouseLeftButtonDown -= Canvas_MouseLeftButtonDown;
            }
            else
            {
              // The one child that is not a Canvas is taken as the original content.
              oldElement = ce;
            }
          }
          if (oldElement != null)
          {
            // Removed from the wrapper before it becomes the popup's child again, since an element
            // can have only one parent.
            popupCanvas.Children.Remove(oldElement);
            _popup.Child = oldElement;
          }
        }
      }
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
      if (_popup != null)
      {
        _popupElement = _popup.Child;

        Canvas container = new Canvas();
        // A transparent background, rather than none, makes each canvas hit-testable, so clicks on
        // it are caught while nothing shows.
        Brush transparent = new SolidColorBrush(new Color() { A = 0, R = 0, B = 0, G = 0 });
        container.Background = transparent;

        Canvas topLevel = new Canvas() { Background = transparent };
        Canvas leftLevel = new Canvas() { Background = transparent };
        Canvas rightLevel = new Canvas() { Background = transparent };
        Canvas bottomLevel = new Canvas() { Background = transparent };

        topLevel.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        leftLevel.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        rightLevel.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        bottomLevel.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;

        double width = ActualWidth;
        double height = ActualHeight;

        // Example with the control 120 wide and 24 high: the top canvas covers x 0..120 and y
        // -10024..-24. The left and right canvases cover x -10000..0 and 120..10120, each over y
        // -5000..5000. The bottom canvas stays at (0, 0) and runs 10000 down.
        topLevel.Height = 10000;
        topLevel.Width = width;
        Canvas.SetTop(topLevel, -10000 - height);
        
        leftLevel.Width = 10000;
        leftLevel.Height = 10000;
        Canvas.SetLeft(leftLevel, -10000);
        Canvas.SetTop(leftLevel, -5000);
        
        rightLevel.Width = 10000;
        rightLevel.Height = 10000;
        Canvas.SetLeft(rightLevel, width);
        Canvas.SetTop(rightLevel, -5000);
        
        bottomLevel.Width = width;
        bottomLevel.Height = 10000;

        _popup.Child = container;
        container.Children.Add(topLevel);
        container.Children.Add(leftLevel);
        container.Children.Add(bottomLevel);
        container.Children.Add(rightLevel);
        // Added last so it draws above the bottom canvas, which starts at the same origin.
        // Popup_Closed expects this five-child layout.
        container.Children.Add(_popupElement);
      }
    }

    /// <summary>
    /// Shared by all four click-catching canvases: a left click anywhere outside the drop-down
    /// closes it.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      IsDropDownOpen = false;
    }


    public ICommand IncreaseCommand
    {
      get
      {
        return _increaseCommand;
      }
    }

    public ICommand DecreaseCommand
    {
      get
      {
        return _decreaseCommand;
      }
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

    public TimeSpan Change
    {
      get
      {
        return (TimeSpan)GetValue(ChangeProperty);
      }
      set
      {
        SetValue(ChangeProperty, value);
      }
    }

    public bool IsUpDownVisible
    {
      get
      {
        return (bool)GetValue(IsUpDownVisibleProperty);
      }
      set
      {
        SetValue(IsUpDownVisibleProperty, value);
      }
    }

    public bool IsDropDownToggleVisible
    {
      get
      {
        return (bool)GetValue(IsDropDownToggleVisibleProperty);
      }
      set
      {
        SetValue(IsDropDownToggleVisibleProperty, value);
      }
    }
  }
}
