/*
 * Appends or prepends a whole sequence to a LinkedList, keeping the sequence's own order at either
 * end.
 */
using System.Collections.Generic;
using System.Linq;

namespace Draberel.Common
{
    public static class LinkedListExtensions
    {
        public static void AddRangeLast<T>(this LinkedList<T> linkedList, IEnumerable<T> range)
        {
            var enumerator = range.GetEnumerator();
            while (enumerator.MoveNext())
                linkedList.AddLast(enumerator.Current);
        }

        public static void AddRangeFirst<T>(this LinkedList<T> linkedList, IEnumerable<T> range)
        {
            // Reversing first keeps the order: adding [a, b] before [x] inserts b, then a, giving
            // [a, b, x].
            var enumerator = range.Reverse().GetEnumerator();
            while (enumerator.MoveNext())
                linkedList.AddFirst(enumerator.Current);
        }
    }
}
