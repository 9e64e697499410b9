/*
 * Picks one of two configurable thicknesses for a ParagraphType value, so a binding can give
 * paragraphs of type None their own margin or padding and every other type a shared one.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements.Internal
{
    /// <summary>
    /// Converts a paragraph type to a thickness.
    /// </summary>
    public class ParagraphTypeToThicknessConverter : IValueConverter
    {
        public Thickness NoneThickness { get; set; }

        public Thickness DefaultThickness { get; set; }

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var inputType = (ParagraphType)value;

            // Any member other than None falls through to DefaultThickness; either property left
            // unset yields a zero Thickness.
            return inputType == ParagraphType.None ? NoneThickness : DefaultThickness;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
