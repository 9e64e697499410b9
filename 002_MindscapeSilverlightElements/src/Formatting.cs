/*
 * Two IFormatModifier implementations test and apply one format on a Run. A linked run keeps its
 * own decorations in the ActualTextDecorations attached property of Formats. HyperlinkModifier
 * copies the run's current TextDecorations into that property when it links the run.
 * TextDecorationsModifier reads and writes that property instead of Run.TextDecorations whenever
 * the run has a hyperlink.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace Mindscape.SilverlightElements
{
    internal class HyperlinkModifier : IFormatModifier
    {
        private readonly string _hyperlink;

        public HyperlinkModifier(string hyperlink)
        {
            _hyperlink = hyperlink;
        }

        public bool HasFormat(Run run)
        {
            string hyperlink = Internal.Formats.GetHyperlink(run);
            // Matches only a run linked to exactly this target; an unlinked run, whose hyperlink
            // is null, never matches.
            return hyperlink != null && hyperlink.Equals(_hyperlink);
        }

        public void ApplyFormat(Run run)
        {
            // Saves the run's current decorations first, so TextDecorationsModifier finds them
            // once the run counts as linked.
            Internal.Formats.SetActualTextDecorations(run, run.TextDecorations);
            Internal.Formats.SetHyperlink(run, _hyperlink);
        }
    }

    internal class TextDecorationsModifier : IFormatModifier
    {
        private readonly TextDecorationCollection _textDecorations;

        public TextDecorationsModifier(TextDecorationCollection textDecorations)
        {
            _textDecorations = textDecorations;
        }

        /// <summary>
        /// On a linked run the saved decorations are compared, not the run's own TextDecorations;
        /// both comparisons use ==.
        /// </summary>
        public bool HasFormat(Run run)
        {
            string hyperlink = Internal.Formats.GetHyperlink(run);
            if(hyperlink != null)
            {
                TextDecorationCollection actual = Internal.Formats.GetActualTextDecorations(run);
                return actual == _textDecorations;
            }

            return run.TextDecorations == _textDecorations;
        }

        public void ApplyFormat(Run run)
        {
            // The same hyperlink test as in HasFormat picks the target, so a value written here is
            // the one HasFormat later compares.
            string hyperlink = Internal.Formats.GetHyperlink(run);
            if (hyperlink != null)
            {
                Internal.Formats.SetActualTextDecorations(run, _textDecorations);
            }
            else
            {
                run.TextDecorations = _textDecorations;
            }
        }
    }
}
