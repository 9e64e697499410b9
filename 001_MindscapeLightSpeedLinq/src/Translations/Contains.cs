/*
 * Builds a LIKE pattern with % on both sides, so the escaped text "ab" becomes "%ab%".
 */
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Translations
{
	internal class Contains : LikeMethodBase
	{
		protected override string MakeLikeText(string original)
		{
			return WildcardChar + original + WildcardChar;
		}

		/// <summary>
		/// The static-call form has no receiver, so the first argument becomes the receiver and the
		/// second becomes the search text.
		/// </summary>
		protected override void TransformToMemberCallForm(ref QueryExpression applyTo, ref QueryExpression[] arguments)
		{
			if (applyTo == null)
			{
				applyTo = arguments[0];
				arguments = new[] { arguments[1] };
			}
		}
	}
}
