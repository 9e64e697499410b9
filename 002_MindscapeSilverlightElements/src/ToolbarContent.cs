/*
 * Holds static, read-only lists shared by every toolbar: list styles, font families and font
 * sizes. The toolbar uses them as picker items and relies on their order for defaults and index
 * lookups.
 */
namespace Mindscape.SilverlightElements
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows.Media;
    using System.Linq;
    using Mindscape.SilverlightElements.Internal;

    internal static class ToolbarContent
    {
        /// <summary>
        /// Index 0 is the no-bullets style. OnApplyTemplate selects index 1, DiscType, by default,
        /// so reordering changes that default.
        /// </summary>
        public static readonly ReadOnlyCollection<IListStyleType> UnorderedListStyles = new List<IListStyleType>()
        {
            NoneType.NoBulletsInstance,
            DiscType.Instance,
            RoundType.Instance,
            SquareType.Instance
        }.AsReadOnly();

        /// <summary>
        /// Index 0 is the no-numbers style, and index 1, DecimalListStyleType, is the toolbar's
        /// default ordered style.
        /// </summary>
        public static readonly ReadOnlyCollection<IListStyleType> OrderedListStyles = new List<IListStyleType>()
        {
            NoneType.NoNumbersInstance,
            DecimalListStyleType.Instance,
            AlphaListStyleType.LowerInstance,
            AlphaListStyleType.UpperInstance,
            LeadingZeroListStyleType.Instance,
            RomanListStyleType.LowerInstance,
            RomanListStyleType.UpperInstance
        }.AsReadOnly();

        /// <summary>
        /// The names are turned into FontFamily objects once, when the type is initialized. Every
        /// font picker shows these same instances.
        /// </summary>
        public static readonly ReadOnlyCollection<FontFamily> StandardFontFamilies = new List<string>()
        {
            "Arial",
            "Arial Black",
            "Calibri",
            "Cambria",
            "Cambria Math",
            "Candara",
            "Consolas",
            "Constantia",
            "Corbel",
            "Courier New",
            "Georgia",
            "Lucida Sans Unicode",
            "Segoe UI",
            "Symbol",
            "Tahoma",
            "Times New Roman",
            "Trebuchet MS",
            "Verdana"
        }.Select(s => new FontFamily(s)).ToList().AsReadOnly();

        /// <summary>
        /// Kept in ascending order. The size picker maps a size to its index by searching this
        /// list; for example, 14, the starting size, is at index 5.
        /// </summary>
        public static readonly ReadOnlyCollection<int> StandardFontSizes = new List<int>()
        {
            8,
            9,
            10,
            11,
            12,
            14,
            16,
            18,
            20,
            22,
            24,
            26,
            28,
            36,
            48,
            72
        }.AsReadOnly();
    }
}
