/*
 * Lets a run's background brush be tested and applied through the IFormatModifier pair of calls,
 * reading and writing the brush through Formats instead of a property on the Run.
 */
namespace Mindscape.SilverlightElements
{
    using System.Windows.Documents;
    using System.Windows.Media;
    using Mindscape.SilverlightElements.Internal;

    internal class BackgroundModifier : IFormatModifier
    {
        private readonly Brush _background;

        public BackgroundModifier(Brush background)
        {
            _background = background;
        }

        public bool HasFormat(Run run)
        {
            var background = Formats.GetBackground(run);
            // A run with no background never matches, even when this modifier holds a null brush;
            // otherwise the stored brush's Equals decides.
            return background != null && background.Equals(_background);
        }

        public void ApplyFormat(Run run)
        {
            Formats.SetBackground(run, _background);
        }
    }
}
