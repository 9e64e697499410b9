using System.Collections.Generic;

namespace Mindscape.LightSpeed.Linq
{
    static class CollectionUtils
    {
        /// <summary>
        /// Adds all of the items in the given IEnumerable to an IList. Equivalent to the
        /// AddRange method on <see cref="Generic.List<T>"/>
        /// </summary>
        /// <typeparam name="T">The type of the items.</typeparam>
        /// <param name="list">The list to add the items to.</param>
        /// <param name="items">The items to add.</param>
        internal static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                list.Add(item);
            }
        }
    }
}
