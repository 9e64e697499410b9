/*
 * Shared base for DateTime part properties. It picks a provider-specific function and its extra
 * arguments. Subclasses supply only the native function name, which providers support it, and the
 * part and format strings.
 */
using System.Collections;
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class DateTimePropertyBase : PredicatePropertyBase<System.DateTime>
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch(dataProvider)
            {
                // FirebirdSql and the Oracle providers use a generic function fed with a part name
                // or a format string, and they never consult Supports.
                case DataProvider.FirebirdSql:
                    return "DATE_PART";
                case DataProvider.Oracle9i:
                case DataProvider.Oracle10g:
                    return "TO_CHAR";
                default:
                    // Any other provider uses the subclass's native function, or null, which means
                    // the property is unsupported there.
                    if (Supports(dataProvider))
                    {
                        return GetNativeFunctionName(dataProvider);
                    }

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
                    // The part literal comes first and the date sits at index 1; for Day this
                    // gives DATE_PART with "DAY" and then the column.
                    yield return new LiteralExpression(SqlDatePartString);
                    break;
                case DataProvider.Oracle9i:
                case DataProvider.Oracle10g:
                    // The date stays at index 0 and the format follows it; for Day this gives
                    // TO_CHAR with the column and then "DD".
                    yield return new LiteralExpression(SqlToCharFormatString);
                    break;
            }
        }

        protected abstract string GetNativeFunctionName(DataProvider dataProvider);

        protected abstract bool Supports(DataProvider dataProvider);
        protected abstract string SqlDatePartString { get; }
        protected abstract string SqlToCharFormatString { get; }
    }
}
