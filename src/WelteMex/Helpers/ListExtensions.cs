using System.Collections.Generic;
using System.Linq;

namespace WelteMex.Helpers
{
    /// <summary>
    /// Special Methods for lists. 
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Chunks the list into a set of subsets for batching!
        /// </summary>
        /// <param name="source">This</param>
        /// <param name="chunkSize">The total size per subset</param>
        /// <typeparam name="T">List type</typeparam>
        /// <returns>List of Lists</returns>
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
        {
            // The index integer-divided by chunkSize picks the group: 7 items with chunkSize 3
            // give chunks of 3, 3 and 1. An empty source gives an empty list, and a chunkSize of 0
            // throws DivideByZeroException here, since ToList enumerates at once.
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }
    }
}
