using System;
using System.Collections;
using Mindscape.LightSpeed.Linq.Utils;

namespace Mindscape.LightSpeed.Linq.Plan
{
    /// <summary>
    /// Removes repeated results on the client, keeping the first of each.
    /// </summary>
    internal sealed class DistinctResults
    {
        internal object ApplyTo(object result, Type elementType)
        {
            var list = result as IList;
            if (list == null)
            {
                return result;
            }

            return SetHelper.Union(elementType, list, new object[0]);
        }
    }
}
