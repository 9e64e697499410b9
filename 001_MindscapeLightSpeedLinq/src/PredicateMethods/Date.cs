/*
 * Translates DateTime.Date into a truncation function: TRUNC on DataProvider.Oracle9i and
 * DATE_TRUNC on FirebirdSql. Every other provider, Oracle10g included, gets null and therefore a
 * MethodNotSupported exception.
 */
using System.Collections;
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Date : PredicatePropertyBase<System.DateTime>
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.Oracle9i:
                    return "TRUNC";
                case DataProvider.FirebirdSql:
                    return "DATE_TRUNC";
                default:
                    return null;
            }
        }

        protected override int GetImplicitArgumentIndex(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.FirebirdSql:
                    return 1;
                default:
                    return 0;
            }
        }

        protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.FirebirdSql:
                    // On FirebirdSql the "day" literal is the only explicit argument, and the date
                    // itself sits at index 1, after that literal.
                    yield return new LiteralExpression("day");
                    break;
            }
        }
    }
}
