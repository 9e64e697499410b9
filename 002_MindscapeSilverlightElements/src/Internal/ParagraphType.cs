/*
 * Declares whether a block has no paragraph type or is a Paragraph.
 */
namespace Mindscape.SilverlightElements.Internal
{
    public enum ParagraphType
    {
        None,
        Paragraph
    }
}
