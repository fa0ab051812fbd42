// Stand-in for part of the maker's QuareFen.Extensions library, which no registry serves.
using System.Collections.Generic;

namespace QuareFen.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when the sequence has exactly one element; reads at most two.
        /// </summary>
        public static bool HasSingle<T>(this IEnumerable<T> source)
        {
            using (IEnumerator<T> enumerator = source.GetEnumerator())
            {
                return enumerator.MoveNext() && !enumerator.MoveNext();
            }
        }
    }
}
