/*
 * Converts a number from 0 to 3999 into a Roman numeral followed by a period, using two parallel
 * tables of values and their letter forms. The Upper and Lower subclasses and their static
 * instances choose the case through IsUpper.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;

namespace Mindscape.SilverlightElements.Internal
{
    public abstract class RomanListStyleType : IListStyleType
    {
        public class Upper : RomanListStyleType
        {
            public override string Id
            {
                get
                {
                    return "UpperRoman";
                }
            }
            public override bool IsUpper
            {
                get
                {
                    return true;
                }
            }
        }

        public class Lower : RomanListStyleType
        {
            public override string Id
            {
                get
                {
                    return "LowerRoman";
                }
            }

            public override bool IsUpper
            {
                get
                {
                    return false;
                }
            }
        }

        public static RomanListStyleType LowerInstance
        {
            get { return _lowerInstance; }
        }

        public static RomanListStyleType UpperInstance
        {
            get { return _upperInstance; }
        }

        public string GetString(int number)
        {
            // Values outside this range throw ArgumentException. Zero passes the check and yields
            // "." because no table value fits.
            if (number < 0 || number > 3999)
            {
                throw new ArgumentException("Number must be between 0 and 3999.");
            }

            StringBuilder sb = new StringBuilder();

            int i = 0;
            // This is a greedy pass: for each table entry, largest first, the value is subtracted
            // and its letters appended for as long as it fits. 1994 gives m (leaving 994), cm
            // (94), xc (4) and iv (0), so the result is "mcmxciv.".
            while (i < RomanListStyleType.numerals.Count)
            {
                while (number >= RomanListStyleType.values[i])
                {
                    number -= RomanListStyleType.values[i];
                    sb.Append(numerals[i]);
                }
                i++;
            }

            string retValue = sb.ToString();
            if (IsUpper)
                retValue = retValue.ToUpper();
            return retValue + ".";
        }

        private static RomanListStyleType _lowerInstance = new Lower();
        private static RomanListStyleType _upperInstance = new Upper();

        /// <summary>
        /// The loop runs over numerals.Count while indexing this table. Both tables must therefore
        /// keep the same length, descending order and index-by-index alignment, including the
        /// subtractive pairs such as 900 and 4. Otherwise GetString emits the wrong letters.
        /// </summary>
        private static readonly ReadOnlyCollection<int> values = new ReadOnlyCollection<int>(
            new int[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1});

        /// <summary>
        /// numeral equivalents (these letters could be changed for
        /// other languages)
        /// </summary>
        private static readonly ReadOnlyCollection<string> numerals = new ReadOnlyCollection<string>(
            new string[] { "m", "cm", "d", "cd", "c", "xc", "l", "xl", "x", "ix", "v", "iv", "i" });

        public abstract bool IsUpper { get; }
        public abstract string Id { get; }
    }
}
