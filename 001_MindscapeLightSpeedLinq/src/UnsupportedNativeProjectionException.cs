/*
 * Signals that a projection cannot run natively; the projection strategy catches it, clears the
 * query's projection and falls back to projecting loaded entities in memory.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Mindscape.LightSpeed.Linq
{
	[SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
	[SuppressMessage("Microsoft.Design", "CA1064:ExceptionsShouldBePublic")]
	[SuppressMessage("Microsoft.Design", "CA1064:ExceptionsShouldBePublic")]
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	class UnsupportedNativeProjectionException : Exception
	{
		public UnsupportedNativeProjectionException() { }
	}
}
