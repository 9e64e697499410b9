/*
 * Pairs a key with an existing sequence so it can be returned as an IGrouping. The sequence is
 * stored as given, and both the generic and non-generic enumerators come from that sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.LightSpeed.Linq
{
    class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        TKey key;
        IEnumerable<TElement> group;

        public Grouping(TKey key, IEnumerable<TElement> group)
        {
            this.key = key;
            this.group = group;
        }

        public TKey Key
        {
            get { return key; }
        }

        public IEnumerator<TElement> GetEnumerator()
        {
            return group.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return group.GetEnumerator();
        }
    }
}
