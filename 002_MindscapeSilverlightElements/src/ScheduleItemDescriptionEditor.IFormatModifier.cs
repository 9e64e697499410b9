/*
 * Declares an internal pair of methods that test for one format on a Run and apply it.
 */
using System.Windows;
using System.Windows.Documents;

namespace Mindscape.SilverlightElements
{
    interface IFormatModifier
    {
        bool HasFormat(Run run);
        void ApplyFormat(Run run);
    }
}
