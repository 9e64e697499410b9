/*
 * Builds a culture-invariant message naming the operator's runtime type and throws
 * NotSupportedException when an operator overload cannot be translated.
 */
using System;
using Mindscape.LightSpeed.Linq.Properties;
using Mindscape.LightSpeed.Linq.Sqo;

namespace Mindscape.LightSpeed.Linq
{
	internal static class ExceptionUtils
	{
		internal static void ThrowOverloadNotSupported(SqoBase sqo) {
			var exceptionMessage = StringUtils.FormatInvariant(Resources.UnsupportedSqoOverload, sqo.GetType().Name);
			throw new NotSupportedException(exceptionMessage);
		}
	}
}
