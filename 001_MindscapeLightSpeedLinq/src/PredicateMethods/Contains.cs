/*
 * Builds the LIKE pattern for Contains by wrapping the escaped text in wildcards, so "ab" becomes
 * "%ab%".
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Linq.Operators;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class Contains : LikeMethodBase
    {
        protected override string MakeLikeText(string original)
        {
            return WildcardChar + original + WildcardChar;
        }
    }
}
