/*
 * Declares the two chart mouse modes, Tracking and Pan, as a public enum.
 */
using System.Windows;

namespace Mindscape.SilverlightElements.Charting
{
    public enum ChartMouseMode
    {
        Tracking,
        Pan
    }
}
