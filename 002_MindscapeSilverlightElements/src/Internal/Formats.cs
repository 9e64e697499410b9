/*
 * Defines four attached properties that store formatting on a Run beyond what Run itself holds: a
 * background brush, an inline image, a hyperlink target, and the decorations a linked run keeps
 * aside. The helpers copy all four from one run to another, test whether any of them is set, and
 * compare two runs on background and hyperlink alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Mindscape.SilverlightElements;

namespace Mindscape.SilverlightElements.Internal
{
    public static class Formats
    {
        /// <summary>
        /// Registered with no metadata, so the default value is null; HasFormat relies on null
        /// meaning unset.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.RegisterAttached("Background", typeof (Brush), typeof (Formats), null);

        public static Brush GetBackground(DependencyObject obj)
        {
            return (Brush) obj.GetValue(BackgroundProperty);
        }

        public static void SetBackground(DependencyObject obj, Brush value)
        {
            obj.SetValue(BackgroundProperty, value);
        }

        /// <summary>
        /// Holds the image a run stands for; the HTML encoder writes an img tag for such a run
        /// instead of its text.
        /// </summary>
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.RegisterAttached("Image", typeof (InlineImage), typeof (Formats), null);

        public static InlineImage GetImage(DependencyObject obj)
        {
            return (InlineImage) obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, InlineImage value)
        {
            obj.SetValue(ImageProperty, value);
        }

        /// <summary>
        /// The link target; null means the run is not a link.
        /// </summary>
        public static readonly DependencyProperty HyperlinkProperty =
            DependencyProperty.RegisterAttached("Hyperlink", typeof (string), typeof (Formats), null);

        public static string GetHyperlink(DependencyObject obj)
        {
            return (string) obj.GetValue(HyperlinkProperty);
        }

        public static void SetHyperlink(DependencyObject obj, string value)
        {
            obj.SetValue(HyperlinkProperty, value);
        }

        /// <summary>
        /// While a run is linked, its own decorations are kept here rather than in
        /// Run.TextDecorations.
        /// </summary>
        public static readonly DependencyProperty ActualTextDecorationsProperty =
            DependencyProperty.RegisterAttached("ActualTextDecorations", typeof (TextDecorationCollection),
                                                typeof (Formats), null);

        public static TextDecorationCollection GetActualTextDecorations(DependencyObject obj)
        {
            return (TextDecorationCollection) obj.GetValue(ActualTextDecorationsProperty);
        }

        public static void SetActualTextDecorations(DependencyObject obj, TextDecorationCollection value)
        {
            obj.SetValue(ActualTextDecorationsProperty, value);
        }

        /// <summary>
        /// Copies all four values, nulls included, so target loses any value that source lacks.
        /// </summary>
        internal static void CopyFormats(Run source, Run target)
        {
            SetBackground(target, GetBackground(source));
            SetHyperlink(target, GetHyperlink(source));
            SetImage(target, GetImage(source));
            SetActualTextDecorations(target, GetActualTextDecorations(source));
        }

        /// <summary>
        /// Copies only when target has none of the four set, so a run that already has any of them
        /// keeps all of its values.
        /// </summary>
        internal static void CopyFormatsIfUnformatted(Run source, Run target)
        {
            if(!HasFormat(target))
            {
                CopyFormats(source, target);
            }
        }

        internal static bool HasFormat(Run run)
        {
            // A run counts as formatted if any one of the four attached properties is non-null.
            return GetBackground(run) != null
                || GetHyperlink(run) != null
                || GetActualTextDecorations(run) != null
                || GetImage(run) != null;
        }

        internal static bool Same(Run first, Run second)
        {
            // Only background and hyperlink are compared, with ==: the brushes must be the same
            // object, the strings equal in content. Image and saved decorations do not affect the
            // result.
            return GetBackground(first) == GetBackground(second)
                && GetHyperlink(first) == GetHyperlink(second);
        }
    }
}
