/*
 * Measures text by placing it in a StackPanel, measuring the panel with unbounded space and
 * reading its desired size. Plain strings reuse one static panel and text block that are built
 * once. Runs and text blocks get a fresh panel on each call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Mindscape.SilverlightElements
{
    internal static class MeasurementUtils
    {
        /// <summary>
        /// Shared by every GetTextWidth call, which overwrites the text each time, so a result is
        /// valid only until the next call.
        /// </summary>
        internal static StackPanel _panel;
        internal static TextBlock _textBlock;

        static MeasurementUtils()
        {
            _panel = new StackPanel();
            _textBlock = new TextBlock();

            _panel.Children.Add(_textBlock);
        }

        internal static double GetTextWidth(string text)
        {
            _textBlock.Text = text;
            _panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            return _panel.DesiredSize.Width;
        }

        internal static double GetRunWidth(this Run run)
        {
            TextBlock textBlock = new TextBlock();
            // A clone is measured so that the caller's run is not moved into the temporary text
            // block.
            textBlock.Inlines.Add(run.CloneRun());
            return textBlock.GetTextBlockWidth();
        }

        internal static double GetTextBlockWidth(this TextBlock textBlock)
        {
            StackPanel panel = new StackPanel();
            panel.Width = double.NaN;
            // Adding throws if the text block already has a parent, so it must be detached first;
            // removing it afterwards leaves it free to be placed elsewhere.
            panel.Children.Add(textBlock);
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            panel.Children.Remove(textBlock);
            return panel.DesiredSize.Width; 
        }

        internal static int GetRunHeight(this Run run)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Inlines.Add(run.CloneRun());
            return textBlock.GetTextBlockHeight();
        }

        internal static int GetTextBlockHeight(this TextBlock textBlock)
        {
            StackPanel panel = new StackPanel();
            panel.Height = double.NaN;
            panel.Children.Add(textBlock);
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            panel.Children.Remove(textBlock);
            // The cast drops the fraction, so a measured height of 15.96 returns 15.
            return (int) panel.DesiredSize.Height;
        }
    }
}
