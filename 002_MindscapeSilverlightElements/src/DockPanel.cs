/*
 * Docks children to the edges of the panel in child order: each child takes a strip from the
 * remaining space, and the last child may fill whatever is left. Measure passes each child the
 * space left after earlier children, and arrange shrinks a working rectangle the same way.
 * Changing a child's Dock finds the enclosing DockPanel and re-arranges it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Mindscape.SilverlightElements
{
  public class DockPanel : Panel
  {
    public static readonly DependencyProperty LastChildFillProperty =
      DependencyProperty.Register(
        "LastChildFill",
        typeof(bool),
        typeof(DockPanel),
        new PropertyMetadata(true, OnLastChildFillChanged));

    public static readonly DependencyProperty DockProperty =
      DependencyProperty.RegisterAttached(
        "Dock",
        typeof(Dock),
        typeof(DockPanel),
        new PropertyMetadata(Dock.Left, OnDockPropertyChanged));

    protected override Size MeasureOverride(Size availableSize)
    {
      var size = new Size(availableSize.Width, availableSize.Height);
      double usedWidth = 0, usedHeight = 0, desiredWidth = 0, desiredHeight = 0;

      foreach (UIElement child in Children)
      {
        Dock childDock = GetDock(child);
        // Each child is measured against the space left after the earlier children, so child order
        // decides who gets space first.
        child.Measure(size);

        Size childDesired = child.DesiredSize;

        switch (childDock)
        {
          case Dock.Top:
            size.Height -= childDesired.Height;
            desiredWidth = Math.Max(desiredWidth, usedWidth + childDesired.Width);
            usedHeight += childDesired.Height;
            break;
          case Dock.Left:
            size.Width -= childDesired.Width;
            desiredHeight = Math.Max(desiredHeight, usedHeight + childDesired.Height);
            usedWidth += childDesired.Width;
            break;
          case Dock.Right:
            size.Width -= childDesired.Width;
            desiredHeight = Math.Max(desiredHeight, usedHeight + childDesired.Height);
            usedWidth += childDesired.Width;
            break;
          case Dock.Bottom:
            size.Height -= childDesired.Height;
            desiredWidth = Math.Max(desiredWidth, usedWidth + childDesired.Width);
            usedHeight += childDesired.Height;
            break;
        }
      }

      // The panel asks for the size its docked children need.
      return new Size(Math.Max(desiredWidth, usedWidth), Math.Max(desiredHeight, usedHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      var rect = new Rect(0, 0, finalSize.Width, finalSize.Height);
      Rect rcChild = new Rect();
      int count = 0;

      foreach (UIElement child in Children)
      {
        Dock dock = GetDock(child);
        Size childDesired = child.DesiredSize;
        // The remaining rectangle is the default slot, so a filling last child takes it whole.
        rcChild = new Rect(rect.X, rect.Y, rect.Width, rect.Height);

        // For example, with a final size of 300x200, a Top child of height 40 gets (0,0,300,40)
        // and leaves (0,40,300,160). A Left child of width 50 then gets (0,40,50,160) and leaves
        // (50,40,250,160) for the last child.
        if (count != Children.Count - 1 || !LastChildFill)
        {
          switch (dock)
          {
            case Dock.Top:
              rcChild.Height = childDesired.Height;
              rect.Height -= childDesired.Height;
              rect.Y += childDesired.Height;
              break;
            case Dock.Left:
              rcChild.Width = childDesired.Width;
              rect.Width -= childDesired.Width;
              rect.X += childDesired.Width;
              break;
            case Dock.Right:
              // Right and Bottom children are pushed against the far edge of the remaining space.
              // Only the rectangle's size shrinks, not its origin.
              rcChild.X += rcChild.Width - childDesired.Width;
              rcChild.Width = childDesired.Width;
              rect.Width -= childDesired.Width;
              break;
            case Dock.Bottom:
              rcChild.Y += rcChild.Height - childDesired.Height;
              rcChild.Height = childDesired.Height;
              rect.Height -= childDesired.Height;
              break;
          }
        }

        child.Arrange(rcChild);
        count++;
      }

      return finalSize;
    }

    public bool LastChildFill
    {
      get
      {
        return (bool)GetValue(LastChildFillProperty);
      }
      set
      {
        SetValue(LastChildFillProperty, value);
      }
    }

    private static void OnLastChildFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ((DockPanel)d).InvalidateArrange();
    }

    public static void SetDock(DependencyObject obj, Dock dock)
    {
      obj.SetValue(DockProperty, dock);
    }

    public static Dock GetDock(DependencyObject obj)
    {
      return (Dock)obj.GetValue(DockProperty);
    }

    private static void OnDockPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // The attached property can be set on any element, so a null panel (no DockPanel ancestor)
      // is tolerated.
      DockPanel panel = VisualTreeUtils.FindAncestor<DockPanel>(d);

      if (panel != null)
      {
        panel.InvalidateArrange();
      }
    }
  }
}
