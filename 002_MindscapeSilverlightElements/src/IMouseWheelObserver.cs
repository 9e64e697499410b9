/*
 * Declares a mouse wheel receiver that also raises MouseEnter and MouseLeave, with the same event
 * signatures UIElement uses.
 */
using System.Windows;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
    public interface IMouseWheelObserver
    {
        void OnMouseWheel(MouseWheelEventArgs e);
        event MouseEventHandler MouseEnter;
        event MouseEventHandler MouseLeave;
    }
}
