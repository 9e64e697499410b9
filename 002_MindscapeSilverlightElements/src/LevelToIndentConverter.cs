/*
 * Turns an integer nesting level into a left-only Thickness of level times Indent, so each level
 * shifts content one Indent further right.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Mindscape.SilverlightElements
{
    public class LevelToIndentConverter : IValueConverter
    {
        public double Indent { get; set; }

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int; for example, level 3 with Indent 20 gives a left
            // margin of 60, and a negative level gives a negative margin.
            var indentToConvert = (int)value * this.Indent;

            // Only the left side is indented.

            return new Thickness(indentToConvert, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
