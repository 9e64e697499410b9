using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Charting
{
    /// <summary>
    /// Draws the trial watermark of the chart.
    /// </summary>
    internal static class Watermark
    {
        /// <summary>
        /// Adds the watermark text, centred and above every series, to a chart canvas.
        /// </summary>
        internal static void AddWatermark(Canvas canvas)
        {
            var text = new TextBlock
            {
                Text = "Trial Version",
                FontSize = 36,
                Foreground = new SolidColorBrush(Color.FromArgb(80, 128, 128, 128)),
                IsHitTestVisible = false
            };
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(text, (canvas.ActualWidth - text.DesiredSize.Width)/2);
            Canvas.SetTop(text, (canvas.ActualHeight - text.DesiredSize.Height)/2);
            Canvas.SetZIndex(text, int.MaxValue);
            canvas.Children.Add(text);
        }
    }
}
