/*
 * Makes a translator's declaring type name the full name of T, so LookupKey yields keys such as
 * System.String.Contains.
 */
using System.Collections.Generic;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal abstract class PredicateMethodBase<T> : PredicateMethodBase
    {
        internal override IEnumerable<string> DeclaringTypeName
        {
            get { yield return typeof(T).FullName; }
        }
    }
}
