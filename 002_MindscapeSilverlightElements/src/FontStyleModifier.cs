/*
 * Tests and applies one font style on a run, pairing a check for the style with a call that sets
 * it.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows;
    using System.Windows.Documents;

    internal class FontStyleModifier : IFormatModifier
    {
        private readonly FontStyle _fontStyle;

        public FontStyleModifier(FontStyle fontStyle)
        {
            _fontStyle = fontStyle;
        }

        public bool HasFormat(Run run)
        {
            // Compares the run's FontStyle value with the one given at construction.
            return run.FontStyle == _fontStyle;
        }

        public void ApplyFormat(Run run)
        {
            run.FontStyle = _fontStyle;
        }
    }
}
