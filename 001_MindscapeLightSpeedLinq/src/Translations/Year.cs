/*
 * Supplies the year-part spelling per database: YEAR as native function name and PostgreSQL date
 * part, yyyy for SQL Server, YYYY as Oracle TO_CHAR format.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    internal class Year : DateTimePropertyBase
    {
        protected override string GetNativeFunctionName(DataProvider dataProvider)
        {
            return "YEAR";
        }

        protected override string PostgreSqlDatePartString
        {
            get { return "YEAR"; }
        }

        protected override string SqlServerDatePartString
        {
            get { return "yyyy"; }
        }

        protected override string OracleToCharFormatString
        {
            get { return "YYYY"; }
        }
    }
}
