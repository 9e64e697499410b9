using Mindscape.SilverlightElements.Charting;
using System.Windows;
using System.Windows.Controls.DataVisualization.Charting;

namespace Mindscape.SilverlightElements.Charting
{
    public enum ZoomMode
    {
        None,
        Vertical,
        Horizontal,
        Both
    }
}
