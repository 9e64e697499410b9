/*
 * Formats a list position as a decimal number followed by a period, padding single-digit values
 * with one leading zero, through one shared instance.
 */
namespace Mindscape.SilverlightElements.Internal
{
    public class LeadingZeroListStyleType : IListStyleType
    {
        private LeadingZeroListStyleType()
        {
        }

        private static LeadingZeroListStyleType _instance = new LeadingZeroListStyleType();

        public static LeadingZeroListStyleType Instance
        {
            get { return _instance; }
        }

        public string GetString(int number)
        {
            string returnString = number + ".";
            // Any value below 10 is padded, so 7 gives "07." and 0 gives "00."; 10 and above are
            // left unchanged.
            if (number < 10)
                returnString = "0" + returnString;
            return returnString;
        }

        public string Id
        {
            get { return "LeadingZero"; }
        }
    }
}
