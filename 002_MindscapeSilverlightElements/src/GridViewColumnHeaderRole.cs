/*
 * Declares the two column header roles, Normal and Padding.
 */
namespace Mindscape.SilverlightElements
{
    public enum GridViewColumnHeaderRole
    {
        Normal,
        Padding,
    }
}
