/*
 * Shows or hides a header's content either upward or downward. Two dependency properties drive
 * everything: IsExpanded and ExpandDirection. Each change callback picks one of four visual states
 * in the ExpandStates group, and a change to IsExpanded also raises Expanded or Collapsed. Arrow
 * keys flip IsExpanded through the same property, so keyboard input, code and bindings all take
 * one path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Mindscape.SilverlightElements
{
    [TemplateVisualState(Name = "CollapseDown", GroupName = "ExpandStates")]
    [TemplateVisualState(Name = "CollapseUp", GroupName = "ExpandStates")]
    [TemplateVisualState(Name = "ExpandUp", GroupName = "ExpandStates")]
    [TemplateVisualState(Name = "ExpandDown", GroupName = "ExpandStates")]
   public class Expander : HeaderedContentControl
   {
      public Expander()
      {
         DefaultStyleKey = typeof(Expander);

         // Queued rather than called now, so the first visual state is chosen after the
         // constructor returns and after values already set by then.
         Dispatcher.BeginInvoke(UpdateVisualState);
      }

      /// <summary>
      /// Registered without a default value, so IsExpanded starts false and the control starts
      /// collapsed.
      /// </summary>
      public static readonly DependencyProperty IsExpandedProperty =
         DependencyProperty.Register("IsExpanded", typeof(Boolean), typeof(Expander), new PropertyMetadata(new PropertyChangedCallback(OnIsExpandedChanged)));

      public bool IsExpanded
      {
         get { return (Boolean)GetValue(IsExpandedProperty); }
         set { SetValue(IsExpandedProperty, value); }
      }

      private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         ((Expander)d).OnIsExpandedChanged();
      }

      private void OnIsExpandedChanged()
      {
         // The state switches before the event fires, so handlers see the new look; the callback
         // runs only when the value really changes.
         UpdateVisualState();

         if (IsExpanded)
            OnExpanded();
         else
            OnCollapsed();
      }

      public static readonly DependencyProperty ExpandDirectionProperty =
         DependencyProperty.Register("ExpandDirection", typeof(ExpandDirection), typeof(Expander), new PropertyMetadata(ExpandDirection.Down, new PropertyChangedCallback(OnExpandDirectionChanged)));

      public ExpandDirection ExpandDirection
      {
         get { return (ExpandDirection)GetValue(ExpandDirectionProperty); }
         set { SetValue(ExpandDirectionProperty, value); }
      }

      private static void OnExpandDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         ((Expander)d).OnExpandDirectionChanged();
      }

      private void OnExpandDirectionChanged()
      {
         UpdateVisualState();
      }

      protected override void OnKeyDown(KeyEventArgs e)
      {
         base.OnKeyDown(e);

         switch (ExpandDirection)
         {
            case ExpandDirection.Down:
               // The && binds tighter than ||. With direction Down, the Down key expands a
               // collapsed expander and Up collapses an expanded one; other keys do nothing.
               if (IsExpanded && e.Key == Key.Up || !IsExpanded && e.Key == Key.Down)
                  IsExpanded = !IsExpanded;
               break;

            case ExpandDirection.Up:
               if (IsExpanded && e.Key == Key.Down || !IsExpanded && e.Key == Key.Up)
                  IsExpanded = !IsExpanded;
               break;
         }
      }

      public event RoutedEventHandler Expanded;
      public event RoutedEventHandler Collapsed;

      protected virtual void OnExpanded()
      {
         // Copied to a local so a handler removed between the check and the call cannot cause a
         // null reference; subscribers are called directly, not routed.
         var e = Expanded;

         if (e != null)
            e(this, new RoutedEventArgs());
      }

      protected virtual void OnCollapsed()
      {
         var e = Collapsed;

         if (e != null)
            e(this, new RoutedEventArgs());
      }

      private void UpdateVisualState()
      {
         // Only Down and Up have states; any other direction keeps the current state.
         switch (ExpandDirection)
         {
             case ExpandDirection.Down:
                 VisualStateManager.GoToState(this, IsExpanded ? "ExpandDown" : "CollapseDown", true);
                 break;
             case ExpandDirection.Up:
                 VisualStateManager.GoToState(this, IsExpanded ? "ExpandUp" : "CollapseUp", true);
                 break;
         }
      }
   }
}
