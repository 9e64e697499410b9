/*
 * Prefixes the text with the % wildcard, so the LIKE pattern matches values ending with it.
 */
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Translations
{
	class EndsWith : LikeMethodBase
	{
		protected override string MakeLikeText(string original)
		{
			return '%' + original;
		}
	}
}
