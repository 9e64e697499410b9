/*
 * Builds the LIKE pattern for EndsWith by prefixing one wildcard, so "ab" becomes "%ab".
 */
namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
    internal class EndsWith : LikeMethodBase
    {
        protected override string MakeLikeText(string original)
        {
            return WildcardChar + original;
        }
    }
}
