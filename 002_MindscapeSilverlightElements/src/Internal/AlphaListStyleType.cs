/*
 * Turns a positive list position into a bijective base-26 letter label followed by a period, such
 * as 1 → "a.", 26 → "z." and 27 → "aa.". The Upper and Lower subclasses and their shared static
 * instances choose the case through IsUpper. GetString builds the label one letter at a time from
 * the right and calls GetChar for each letter.
 */
using System;

namespace Mindscape.SilverlightElements.Internal
{
    public abstract class AlphaListStyleType : IListStyleType
    {
        public class Upper : AlphaListStyleType
        {
            public override string Id
            {
                get
                {
                    return "UpperAlpha";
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

        public class Lower : AlphaListStyleType
        {
            public override string Id
            {
                get
                {
                    return "LowerAlpha";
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

        public static AlphaListStyleType LowerInstance
        {
            get { return _lowerInstance; }
        }

        public static AlphaListStyleType UpperInstance
        {
            get { return _upperInstance; }
        }

        /// <summary>
        /// Zero or a negative number skips the loop and yields "." alone. For 52, i=1 gives
        /// remainder 0, so the digit is 0 ("z") and 26 is borrowed, leaving 26; i=2 gives remainder
        /// 26 and digit 1 ("a"), leaving 0, so the result is "az.".
        /// </summary>
        public string GetString(int number)
        {
            string returnString = ".";

            int i = 1;

            while (number > 0)
            {
                int remainder = number % (int)Math.Pow(26, i);
                int val = (int)(remainder / Math.Pow(26, i - 1));
                number -= remainder;

                // A zero digit stands for 26 at this place, so one unit of the next place is taken
                // away to pay for it.
                if (remainder == 0)
                    number -= (int)Math.Pow(26, i);

                // Update the string with the alpha numeral
                returnString = GetChar(val) + returnString;

                i++;
            }

            if (IsUpper)
                return returnString.ToUpper();
            else
                return returnString;
        }

        /// <summary>
        /// Maps 1 to 'a' through 25 to 'y', and maps 0 to 'z', which is the digit GetString
        /// produces for a multiple of 26 at a place.
        /// </summary>
        private char GetChar(int number)
        {
            // Use ascii code to return the char
            int asii = 97 + number - 1;
            if (number == 0)
                asii = 122;
            return (char)asii;
        }

        private static AlphaListStyleType _lowerInstance = new Lower();
        private static AlphaListStyleType _upperInstance = new Upper();

        public abstract string Id { get; }
        public abstract bool IsUpper { get; }
    }
}
