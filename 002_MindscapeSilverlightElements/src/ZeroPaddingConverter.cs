/*
 * Formats an int or double as a string with IntegerDigits zero-padded integer digits and, when
 * DecimalDigits is above zero, exactly that many decimals, using the binding's culture for the
 * decimal separator.
 */
using System;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a number to a string padded with leading zeros to a fixed number
    /// of integer and decimal digits
    /// </summary>
    public class ZeroPaddingConverter : IValueConverter
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "integer")]
        public int IntegerDigits { get; set; }

        public int DecimalDigits { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values of any other type, including null, are treated as zero and formatted as
            // zeros.
            double valueInt = 0;
            if (value is Double)
            {
                valueInt = (Double)value;
            }

            if (value is Int32)
            {
                valueInt = (Int32)value;
            }

            // With no decimals the value is truncated toward zero to an int and padded with the D
            // specifier: 7.9 with IntegerDigits 3 gives "007".
            if (this.DecimalDigits == 0)
            {
                return ((int)valueInt).ToString("D" + this.IntegerDigits.ToString(CultureInfo.InvariantCulture), culture);
            }

            // IntegerDigits 2 and DecimalDigits 3 build the pattern "00.000", so 5.25 formats as
            // "05.250"; the last decimal is rounded rather than truncated.
            var formatString = new string('0', this.IntegerDigits) + "." + new string('0', this.DecimalDigits);

            return valueInt.ToString(formatString, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
