/*
 * Builds the LIKE text for a prefix test; LikeMethodBase does the rest of the translation.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq;

namespace Mindscape.LightSpeed.Linq.PredicateMethods
{
	internal class StartsWith : LikeMethodBase
	{
		protected override string MakeLikeText(string original)
		{
			// "ab" becomes "ab%".
			return original + '%';
		}
	}
}
