using System;
using System.Collections;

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

            var distinct = TypeUtils.CreateListOfType(elementType);
            foreach (var item in list)
            {
                if (!distinct.Contains(item))
                {
                    distinct.Add(item);
                }
            }
            return distinct;
        }
    }
}
