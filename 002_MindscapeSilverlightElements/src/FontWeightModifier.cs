/*
 * Tests and applies one font weight on a run, pairing a check for the weight with a call that sets
 * it.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows;
    using System.Windows.Documents;

    internal class FontWeightModifier : IFormatModifier
    {
        private readonly FontWeight _fontWeight;

        public FontWeightModifier(FontWeight fontWeight)
        {
            _fontWeight = fontWeight;
        }

        public bool HasFormat(Run run)
        {
            // Compares the run's FontWeight value with the one given at construction.
            return run.FontWeight == _fontWeight;
        }

        public void ApplyFormat(Run run)
        {
            run.FontWeight = _fontWeight;
        }
    }
}
