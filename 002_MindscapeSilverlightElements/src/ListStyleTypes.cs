/*
 * Hands out the shared list style objects from the Internal namespace as IListStyleType, so
 * callers can choose a numbering or bullet style without naming the concrete classes. Each getter
 * returns the same static instance on every call.
 */
namespace Mindscape.SilverlightElements
{
    public static class ListStyleTypes
    {
        public static IListStyleType RomanLower
        {
            get { return Internal.RomanListStyleType.LowerInstance; }
        }

        public static IListStyleType RomanUpper
        {
            get { return Internal.RomanListStyleType.UpperInstance; }
        }

        public static IListStyleType AlphaLower
        {
            get { return Internal.AlphaListStyleType.LowerInstance; }
        }

        public static IListStyleType AlphaUpper
        {
            get { return Internal.AlphaListStyleType.UpperInstance; }
        }

        public static IListStyleType Decimal
        {
            get { return Internal.DecimalListStyleType.Instance; }
        }

        public static IListStyleType DecimalLeadingZero
        {
            get { return Internal.LeadingZeroListStyleType.Instance; }
        }

        /// <summary>
        /// NoNumbers and NoBullets both format every position as an empty string; only their Id
        /// differs.
        /// </summary>
        public static IListStyleType NoNumbers
        {
            get { return Internal.NoneType.NoNumbersInstance; }
        }

        public static IListStyleType NoBullets
        {
            get { return Internal.NoneType.NoBulletsInstance; }
        }


        /// <summary>
        /// Disc, Round and Square likewise all return empty labels and differ only in Id.
        /// </summary>
        public static IListStyleType Disc
        {
            get { return Internal.DiscType.Instance; }
        }

        public static IListStyleType Round
        {
            get { return Internal.RoundType.Instance; }
        }

        public static IListStyleType Square
        {
            get { return Internal.SquareType.Instance; }
        }
    }
}
