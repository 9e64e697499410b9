/*
 * Maps the base-10 logarithm to LOG10 where that function exists and to LOG elsewhere. On the two
 * Oracle providers the argument list is changed, because there LOG takes the base first. So
 * Log10(x) becomes LOG10(x) on SQL Server but LOG(10, x) on Oracle.
 */
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Log10 : MathMethodBase
    {
        protected override string GetFunctionName(DataProvider dataProvider)
        {
            switch (dataProvider)
            {
                case DataProvider.SQLite3:
                case DataProvider.AmazonSimpleDB:
                    return null;
                case DataProvider.SqlServer2005:
                case DataProvider.MySql5:
                case DataProvider.VistaDB3:
				case DataProvider.SqlServerCE:
                    return "LOG10";
                default: // ANSI
                    return "LOG";
            }
        }

        protected override IEnumerable<QueryExpression> GetArguments(DataProvider dataProvider, List<QueryExpression> providedArguments)
        {
            // The base literal 10 goes ahead of the value, so it must come first in the yielded
            // sequence.
            if (dataProvider == DataProvider.Oracle9 || dataProvider == DataProvider.Oracle9Odp)
                yield return new LiteralExpression(10);

            foreach (QueryExpression providedArgument in providedArguments)
                yield return providedArgument;
        }

        /// <summary>
        /// The inserted base moves every caller-supplied argument one place to the right, so index
        /// 0 becomes 1 on Oracle.
        /// </summary>
        protected override int GetPrimaryArgumentIndex(DataProvider dataProvider, int providedPrimaryArgumentIndex)
        {
            if (dataProvider == DataProvider.Oracle9 || dataProvider == DataProvider.Oracle9Odp) return providedPrimaryArgumentIndex + 1;
            return providedPrimaryArgumentIndex;
        }
    }
}
