/*
 * Set operations over untyped lists, each returning a new List of listType; membership uses
 * IList.Contains and so Equals, and each item must be assignable to listType or List.Add throws.
 */
using System;
using System.Collections;

namespace Mindscape.LightSpeed.Linq.Utils
{
    internal static class SetHelper
    {
        public static IList Concat(Type listType, IList first, IList second)
        {
            var list = Activator.CreateInstance(typeof (System.Collections.Generic.List<>).MakeGenericType(new[] {listType})) as IList;
            foreach (var item in first)
            {
                list.Add(item);
            }
            foreach (var item in second)
            {
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Duplicates are removed within each input as well as across them, keeping first-seen
        /// order: [1,1,2] and [2,3] give [1,2,3]. Each Contains scans the output, so cost grows
        /// with the square of the size.
        /// </summary>
        public static IList Union(Type listType, IList first, IList second)
        {
            var list = Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(new[] { listType })) as IList;
            foreach (var item in first)
            {
                if (!list.Contains(item)) list.Add(item);
            }
            foreach (var item in second)
            {
                if (!list.Contains(item)) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Keeps the order and the duplicates of first: [1,1,2] and [1] give [1,1].
        /// </summary>
        public static IList Intersect(Type listType, IList first, IList second)
        {
            var list = Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(new[] { listType })) as IList;
            foreach (var item in first)
            {
                if (second.Contains(item)) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Order-sensitive: two nulls are equal, one null is not, and elements are compared
        /// pairwise with the first list's element's Equals.
        /// </summary>
        internal static bool AreEqual(IList first, IList second)
        {
            if (first == null && second == null)
                return true;

            if (first == null || second == null)
                return false;

            if (first.Count != second.Count)
                return false;

            for (int i = 0; i < first.Count; i++)
            {
                if (!first[i].Equals(second[i]))
                    return false;
            }

            return true;
        }
    }
}
