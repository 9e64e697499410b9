/*
 * Tests and applies a single font family on a run, so a run can be checked for a family and then
 * given it.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows.Documents;
    using System.Windows.Media;

    internal class FontFamilyModifier : IFormatModifier
    {
        private readonly FontFamily _fontFamily;

        public FontFamilyModifier(FontFamily fontFamily)
        {
            _fontFamily = fontFamily;
        }

        public bool HasFormat(Run run)
        {
            // The first test also covers both being null; the second lets two separate FontFamily
            // objects with the same Source string count as a match.
            return run.FontFamily == _fontFamily || (run.FontFamily != null && _fontFamily != null && run.FontFamily.Source == _fontFamily.Source);
        }

        public void ApplyFormat(Run run)
        {
            run.FontFamily = _fontFamily;
        }
    }
}
