/*
 * Turns an InlineElementAlignment into a boolean that is true only when it equals the configured
 * Alignment, and back again, so a two-way toggle can select that one alignment.
 */
using System;
using System.Windows.Data;

namespace Mindscape.SilverlightElements
{
    public class InlineElementAlignmentToBooleanConverter : IValueConverter
    {
        public InlineElementAlignment Alignment { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            InlineElementAlignment valueToConvert = (InlineElementAlignment)value;
            return valueToConvert == this.Alignment;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool valueToConvert = (bool)value;
            // Clearing the toggle maps back to InlineElementAlignment.Block whatever Alignment is
            // set to, so false never restores any other alignment.
            return valueToConvert ? this.Alignment : InlineElementAlignment.Block;
        }

        #endregion
    }
}
