/*
 * Copies Run and TextBlock content so that text can be measured or split without disturbing the
 * original. Cloning a run creates an empty Run and copies its text and font settings onto it.
 * Cloning a text block clones each of its runs. Partitioning clones a run and then splits the text
 * between the original and the clone.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Mindscape.SilverlightElements.Internal;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Provides utility methods for working with Run and TextBlock instances.
    /// </summary>
    internal static class TextElementUtils
    {
        #region internal static TextBlock CloneTextBlock(this TextBlock textBlock)
        /// <summary>
        /// Clones the instance of TextBlock.
        /// </summary>
        internal static TextBlock CloneTextBlock(this TextBlock textBlock)
        {
            TextBlock clone = new TextBlock();

            // Only Run inlines are copied, so LineBreak and other inlines are dropped, and the
            // text block's own properties are not carried over.
            foreach (var inline in textBlock.Inlines)
            {
                var run = inline as Run;

                if (run != null)
                {
                    clone.Inlines.Add(run.CloneRun());
                }
            }

            return clone;
        }
        #endregion

        #region internal static Run CloneRun(this Run run)
        internal static Run CloneRun(this Run run)
        {
            Run clone = new Run();
            run.CopyFormattingTo(clone);

            return clone;
        }

        internal static void CopyFormattingTo(this Run source, Run target)
        {
            target.Text = source.Text;
            target.FontFamily = source.FontFamily;
            target.FontSize = source.FontSize;
            target.FontStretch = source.FontStretch;
            target.FontStyle = source.FontStyle;
            target.FontWeight = source.FontWeight;
            // The brush is assigned by reference, so the clone shares the same Foreground instance
            // as the source.
            target.Foreground = source.Foreground;
            target.TextDecorations = source.TextDecorations;
            target.Language = source.Language;

            Formats.CopyFormats(source, target);
        }
        #endregion

        #region internal static Run PartitionRun(this Run run, int index)
        internal static Run PartitionRun(this Run run, int index)
        {
            Run newRun = run.CloneRun();
            // Example: "Hello" split at 2 leaves "He" in the original and returns "llo" with the
            // same formatting. The index must lie between 0 and the text length or Substring
            // throws, and the returned run is not inserted anywhere.
            newRun.Text = run.Text.Substring(index);
            run.Text = run.Text.Substring(0, index);
            return newRun;
        }
        #endregion
    }
}
