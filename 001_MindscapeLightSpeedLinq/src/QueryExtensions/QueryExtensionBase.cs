/*
 * Ties every query extension to LightSpeedQueryOperators, so only calls declared there are
 * matched.
 */
using System.Collections.Generic;

namespace Mindscape.LightSpeed.Linq.QueryExtensions
{
    internal abstract class QueryExtensionBase : QueryMethodBase
    {
        internal override IEnumerable<string> DeclaringTypeName
        {
            get { yield return typeof(LightSpeedQueryOperators).FullName; }
        }
    }
}
