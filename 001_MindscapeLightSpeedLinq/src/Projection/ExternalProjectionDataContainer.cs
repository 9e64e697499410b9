/*
 * Groups child objects under their parent object, creating a List of the child type the first time
 * a parent is seen. Lookups return null for a null or unknown parent.
 */
using System;
using System.Collections.Generic;
using Mindscape.LightSpeed.Querying;
using System.Collections;
using Mindscape.LightSpeed.Logging;

namespace Mindscape.LightSpeed.Linq.Projection
{
    internal class ExternalProjectionDataContainer
    {
        private Dictionary<object, IList> _internalStorage = new Dictionary<object, IList>();

        internal void Add(object parent, System.Type childType, object child)
        {
            if (!_internalStorage.ContainsKey(parent))
            {
                // The list's element type comes from the first Add for that parent.
                _internalStorage.Add(parent, Activator.CreateInstance(typeof(List<>).MakeGenericType(childType)) as IList);
            }

            _internalStorage[parent].Add(child);
        }

        internal IList Get(object parent)
        {
            if (parent == null || !_internalStorage.ContainsKey(parent))
            {
                return null;
            }
            else
            {
                return _internalStorage[parent];
            }
        }
    }
}
