/*
 * Declares whether a hyperlink dialog is for creating a link or editing one.
 */
namespace Mindscape.SilverlightElements
{
    public enum HyperlinkDialogType
    {
        Create,
        Edit
    }
}
