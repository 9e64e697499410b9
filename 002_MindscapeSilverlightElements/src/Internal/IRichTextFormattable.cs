/*
 * Declares the text formatting contract. Each Current property reads one attribute, and a matching
 * Apply method sets it. TextFormatChanged is the event for reporting format changes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Mindscape.SilverlightElements.Internal
{
    public interface IRichTextFormattable
    {
        event EventHandler<TextFormatChangedEventArgs> TextFormatChanged;

        FontWeight CurrentFontWeight { get; }
        FontFamily CurrentFontFamily { get; }
        double CurrentFontSize { get; }
        FontStyle CurrentFontStyle { get; }
        TextDecorationCollection CurrentTextDecorations { get; }
        Brush CurrentForeground { get; }
        Brush CurrentBackground { get; }
        /// <summary>
        /// The hyperlink is a plain string, and it has separate calls to apply, remove and edit it
        /// instead of one Apply method.
        /// </summary>
        string CurrentHyperlink { get; }

        void ApplyFontWeight(FontWeight fontWeight);
        void ApplyFontFamily(FontFamily fontFamily);
        void ApplyFontSize(double fontSize);
        void ApplyFontStyle(FontStyle fontStyle);
        void ApplyTextDecorations(TextDecorationCollection textDecorations);
        void ApplyForeground(Brush foreground);
        void ApplyBackground(Brush background);
        void ApplyHyperlink(string hyperlink);
        void RemoveHyperlink();
        void EditHyperlink(string newHyperlink);

        /// <summary>
        /// Alignment alone is a read-write property rather than a Current/Apply pair, and it takes
        /// HorizontalAlignment values.
        /// </summary>
        HorizontalAlignment TextAlignment { get; set; }
    }
}
