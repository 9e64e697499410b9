/*
 * Provides the separator control, which takes its look from the default style keyed by its type.
 */
using System.Windows.Controls;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// A separator to display in a MenuItem
    /// </summary>
    public class Separator : Control
    {
        public Separator()
        {
            DefaultStyleKey = typeof(Separator);
        }
    }
}
