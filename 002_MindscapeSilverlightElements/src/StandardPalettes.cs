/*
 * The palettes the pickers start with. The Office 2007 palette is laid out in rows of ten: the
 * ten theme colours, five rows of their lighter and darker variants, then the ten standard
 * colours. Each call builds new items, so pickers never share selection state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Mindscape.SilverlightElements
{
    public static class StandardPalettes
    {
        private static readonly string[] _themeNames = { "White", "Black", "Tan", "Dark Blue", "Blue", "Red", "Olive Green", "Purple", "Aqua", "Orange" };
        private static readonly uint[] _themeColors = { 0xFFFFFF, 0x000000, 0xEEECE1, 0x1F497D, 0x4F81BD, 0xC0504D, 0x9BBB59, 0x8064A2, 0x4BACC6, 0xF79646 };
        private static readonly string[] _standardNames = { "Dark Red", "Red", "Orange", "Yellow", "Light Green", "Green", "Light Blue", "Blue", "Dark Blue", "Purple" };
        private static readonly uint[] _standardColors = { 0xC00000, 0xFF0000, 0xFFC000, 0xFFFF00, 0x92D050, 0x00B050, 0x00B0F0, 0x0070C0, 0x002060, 0x7030A0 };

        // Positive shares lighten towards white, negative ones darken towards black. Very light
        // colours only darken and very dark ones only lighten.
        private static readonly double[] _lightVariants = { -0.05, -0.15, -0.25, -0.35, -0.5 };
        private static readonly double[] _darkVariants = { 0.5, 0.35, 0.25, 0.15, 0.05 };
        private static readonly double[] _variants = { 0.8, 0.6, 0.4, -0.25, -0.5 };

        public static ReadOnlyCollection<ColorPickerItem> Office2007Palette
        {
            get { return CreateOffice2007Palette(new List<ColorPickerItem>()); }
        }

        /// <summary>
        /// The Office 2007 palette after an "Automatic" item of the given colour.
        /// </summary>
        public static ReadOnlyCollection<ColorPickerItem> GetOffice2007PaletteAuto(Color automatic)
        {
            return CreateOffice2007Palette(new List<ColorPickerItem> { new ColorPickerItem(automatic, "Automatic") });
        }

        private static ReadOnlyCollection<ColorPickerItem> CreateOffice2007Palette(List<ColorPickerItem> items)
        {
            for (int i = 0; i < _themeColors.Length; i++)
            {
                items.Add(new ColorPickerItem(FromRgb(_themeColors[i]), _themeNames[i]));
            }
            for (int row = 0; row < 5; row++)
            {
                for (int i = 0; i < _themeColors.Length; i++)
                {
                    Color color = FromRgb(_themeColors[i]);
                    double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
                    double share = (luminance > 0.9 ? _lightVariants : luminance < 0.1 ? _darkVariants : _variants)[row];
                    string name = string.Format("{0}, {1} {2}%", _themeNames[i], share > 0 ? "Lighter" : "Darker", Math.Round(Math.Abs(share) * 100));
                    items.Add(new ColorPickerItem(Blend(color, share), name));
                }
            }
            for (int i = 0; i < _standardColors.Length; i++)
            {
                items.Add(new ColorPickerItem(FromRgb(_standardColors[i]), _standardNames[i]));
            }
            return items.AsReadOnly();
        }

        private static Color FromRgb(uint rgb)
        {
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        private static Color Blend(Color color, double share)
        {
            byte target = share > 0 ? (byte)255 : (byte)0;
            share = Math.Abs(share);
            return Color.FromRgb(
                (byte)Math.Round(color.R + (target - color.R) * share),
                (byte)Math.Round(color.G + (target - color.G) * share),
                (byte)Math.Round(color.B + (target - color.B) * share));
        }
    }
}
