using System.Collections.Generic;
using System.Linq;

namespace BriveMex.Helpers
{
    public static class ListExtensions
    {
        /// <summary>
        /// Chuncks a list into a number of smaller lists
        /// </summary>
        /// <typeparam name="T">The list type</typeparam>
        /// <param name="source">The source list</param>
        /// <param name="chunkSize">The max size of the resulting lists</param>
        /// <returns>A list of lists each with a max of `chunSize`</returns>
        public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
        {
            // Groups by index divided by chunkSize, so 7 items with size 3 give 3, 3, 1 in order.
            // An empty list gives an empty list, and size zero throws for a non-empty one.
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }
    }
}
