/*
 * Translates a parameterless Trim into two functions, LTRIM and RTRIM, supplied to
 * MultiFunctionBase; overloads with trim characters are rejected because IsSupportedOverload
 * accepts only zero arguments.
 */
namespace Mindscape.LightSpeed.Linq.Translations
{
    using System.Collections.Generic;

    using Mindscape.LightSpeed.Querying;

    internal class Trim : MultiFunctionBase
    {
        protected override IEnumerable<FunctionExpression> GetFunctions(DataProvider dataProvider, IList<QueryExpression> arguments)
        {
            return new[] { new FunctionExpression("LTRIM"), new FunctionExpression("RTRIM") };
        }

        protected override bool IsSupportedOverload(IList<QueryExpression> arguments)
        {
            return arguments.Count == 0;
        }
    }
}
