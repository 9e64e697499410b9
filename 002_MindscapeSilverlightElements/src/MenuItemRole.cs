/*
 * Declares four menu item roles, top-level or submenu, each either an item or a header.
 */
namespace Mindscape.SilverlightElements
{
    public enum MenuItemRole
    {
        TopLevelItem,
        TopLevelHeader,
        SubmenuItem,
        SubmenuHeader
    }
}
