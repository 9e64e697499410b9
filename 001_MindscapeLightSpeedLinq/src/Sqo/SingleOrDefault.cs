/*
 * When no element matches, returns TypeUtils.Default for the element type found from the empty
 * result's runtime type.
 */
using System;
using Mindscape.LightSpeed.Querying;

namespace Mindscape.LightSpeed.Linq.Sqo
{
    internal class SingleOrDefault : SingleBase
    {
        protected override object GetDefault(object result)
        {
            Type elementType = TypeUtils.GetElementType(result.GetType());
            return TypeUtils.Default(elementType);
        }
    }
}
