/*
 * Names nine format attributes, one for each of IRichTextFormattable's eight Current properties
 * plus TextAlignment.
 */
namespace Mindscape.SilverlightElements.Internal
{
    enum TextFormatChangeType
    {
        Background,
        FontFamily,
        FontSize,
        FontStyle,
        FontWeight,
        Foreground,
        Hyperlink,
        TextAlignment,
        TextDecorations
    }
}
