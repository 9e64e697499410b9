/*
 * On an empty result, returns TypeUtils.Default for the element type read from the empty
 * sequence's runtime type.
 */
using System;
using System.Linq.Expressions;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class FirstOrDefault : FirstBase
    {
        protected override object GetDefault(object result)
        {
            Type elementType = TypeUtils.GetElementType(result.GetType());
            return TypeUtils.Default(elementType);
        }
    }
}
