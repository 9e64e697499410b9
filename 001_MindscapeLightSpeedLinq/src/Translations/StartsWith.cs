/*
 * Appends the % wildcard, so the LIKE pattern matches values starting with the text.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class StartsWith : LikeMethodBase
	{
		protected override string MakeLikeText(string original)
		{
			return original + '%';
		}
	}
}
