/*
 * Tests and applies a foreground brush on a run, treating hyperlink runs specially. When the
 * requested brush equals the default brush, a run that Formats reports as a hyperlink gets the
 * hyperlink brush instead. The matching test mirrors that rule, so a hyperlink run already showing
 * the hyperlink brush counts as having the default.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows.Documents;
    using System.Windows.Media;
    using Mindscape.SilverlightElements.Internal;

    internal class ForegroundModifier : IFormatModifier
    {
        private readonly Brush _foreground;
        private readonly Brush _hyperlinkForeground;
        /// <summary>
        /// Marks the requested brush as meaning "no explicit colour", which is what lets hyperlink
        /// runs keep their own brush.
        /// </summary>
        private readonly Brush _defaultBrush;

        public ForegroundModifier(Brush foreground, Brush hyperlinkForeground, Brush defaultBrush)
        {
            _foreground = foreground;
            _hyperlinkForeground = hyperlinkForeground;
            _defaultBrush = defaultBrush;
        }

        public bool HasFormat(Run run)
        {
            // A hyperlink run showing the hyperlink brush matches only a request for the default
            // brush, since applying the default to it would yield that same brush.
            if (Formats.GetHyperlink(run) != null && run.Foreground.Equals(_hyperlinkForeground))
            {
                return _foreground.Equals(_defaultBrush);
            }
            return run.Foreground.Equals(_foreground);
        }

        public void ApplyFormat(Run run)
        {
            Brush foreground = _foreground;
            // Any other brush is applied unchanged, even on a hyperlink run.
            if (_foreground.Equals(_defaultBrush) && Formats.GetHyperlink(run) != null)
            {
                foreground = _hyperlinkForeground;
            }
            run.Foreground = foreground;
        }
    }
}
