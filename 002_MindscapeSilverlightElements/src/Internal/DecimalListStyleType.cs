/*
 * Formats a list position as its plain decimal number followed by a period, through one shared
 * instance exposed by Instance; the private constructor stops other code from creating more.
 */
namespace Mindscape.SilverlightElements.Internal
{
    public class DecimalListStyleType : IListStyleType
    {
        private DecimalListStyleType()
        {
        }

        private static DecimalListStyleType _instance = new DecimalListStyleType();

        public static DecimalListStyleType Instance
        {
            get { return _instance; }
        }

        public string GetString(int number)
        {
            return number + ".";
        }

        public string Id
        {
            get { return "Decimal"; }
        }
    }
}
