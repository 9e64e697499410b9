/*
 * Provides number helpers: a test for the common numeric types, a conversion to double, and a
 * rounding of a raw tick interval up to a step of 1, 2, 5 or 10 at the matching power of ten.
 */
using System;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Provides utility methods for working with numbers.
    /// </summary>
    internal static class NumericalUtils
    {
        /// <summary>
        /// Returns true if the type of the argument is a primitive numerical type, such as a double, decimal or int. Also accepts float.
        /// </summary>
        internal static bool IsPrimitiveNumerical(object o)
        {
            // Only these five boxed types pass, so short, byte and the unsigned types return
            // false.
            return (o is double || o is Int32 || o is decimal || o is Int64 || o is float);
        }

        /// <summary>
        /// Converts a value of an unknown primitive type that should currently be interpreted as a double to the same 
        /// value of type double. The basic assumption is that the object is of a exposable numerical type anyway, so
        /// using methods such as Convert.ToDouble does not add any value. We do however need a workaround for float as that
        /// is magically mistreated by the .NET conversion library.
        /// </summary>
        internal static double ConvertToDouble(object o)
        {
            // Going through the float's string gives 0.1 for 0.1f, where widening it directly
            // would give 0.100000001490116.
            if (o is float)
            {
                // This avoids conversion issues with floating points
                return double.Parse(o.ToString());
            }

            return Convert.ToDouble(o);
        }

        /// <summary>
        /// Given a spacing interval, returns the "next highest" tick mark spacing.
        /// </summary>
        internal static double CalculateTickMarkSpacing(double spacing)
        {
            int powerOfTen = 0;
            // Spacings below 1 are scaled up and divided back at the end, while larger ones are
            // scaled down and multiplied back; powerOfTen counts the shifts in either case.
            bool inverted = (spacing < 1);

            // Normalize the spacing
            while (spacing < 1)
            {
                spacing *= 10;
                powerOfTen++;
            }

            while (spacing > 10)
            {
                spacing /= 10;
                powerOfTen++;
            }

            // Set value
            if (spacing < 1.5)
            {
                spacing = 1;
            }
            else if (spacing < 2)
            {
                spacing = 2;
            }
            else if (spacing < 3.5)
            {
                spacing = 5;
            }
            else
            {
                spacing = 10;
            }

            // De-normalize the spacing
            if (inverted)
            {
                // Example: 0.03 normalizes to 3 after two shifts, becomes 5 and returns 0.05.
                spacing /= Math.Pow(10, powerOfTen);
            }
            else
            {
                // Example: 230 normalizes to 2.3 after two shifts, becomes 5 and returns 500,
                // while 7 needs no shift and returns 10.
                spacing *= Math.Pow(10, powerOfTen);
            }

            return spacing;
        }
    }
}
