using Mindscape.SilverlightElements.Charting;
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Declares four zoom choices: None, a single axis (Vertical or Horizontal), or Both.
    /// </summary>
    public enum ZoomMode
    {
        None,
        Vertical,
        Horizontal,
        Both
    }
}
