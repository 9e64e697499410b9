using System.Windows;
using System.Windows.Input;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Enables an object to allow themselves to be observed for double clicks
    /// </summary>
    /// <remarks>
    /// This is an alternative to using MouseDoubleClick event because that event has 
    /// little documentation or independent testing and i'm worried due to the nature
    /// of the mouse event implementation for Silverlight that mouse double clicks 
    /// might be system specific.
    /// </remarks>
    public interface IDoubleClickObserver
    {
        void OnDoubleClick();

        event MouseButtonEventHandler MouseLeftButtonPressed;
    }
}
