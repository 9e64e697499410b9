/*
 * Tests and applies one font size on a run through the IFormatModifier pair of calls.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows.Documents;

    internal class FontSizeModifier : IFormatModifier
    {
        private readonly double _fontSize;

        public FontSizeModifier(double fontSize)
        {
            _fontSize = fontSize;
        }

        public bool HasFormat(Run run)
        {
            // Exact double comparison, so 12.0 does not match 12.0000001.
            return run.FontSize == _fontSize;
        }

        public void ApplyFormat(Run run)
        {
            run.FontSize = _fontSize;
        }
    }
}
