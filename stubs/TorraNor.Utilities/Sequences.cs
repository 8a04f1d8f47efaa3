// Stand-in for the LandeFen host: its sequence and path helpers in the root namespace TorraNor, so that the card managers find them without a using.
using System.Collections.Generic;
using System.Linq;

namespace TorraNor
{
    public static class TorraNorSequenceExtensions
    {
        /// <summary>The item as a sequence of one.</summary>
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }

        /// <summary>Each run of <paramref name="size"/> items in turn (1-2, 2-3, ...).</summary>
        public static IEnumerable<T[]> Sliding<T>(this IEnumerable<T> items, int size)
        {
            var window = new Queue<T>();
            foreach (T item in items)
            {
                window.Enqueue(item);
                if (window.Count > size)
                    window.Dequeue();
                if (window.Count == size)
                    yield return window.ToArray();
            }
        }

        /// <summary>Each item with its position, from 0.</summary>
        public static IEnumerable<(T item, int index)> WithIndex<T>(this IEnumerable<T> items)
        {
            return items.Select((item, index) => (item, index));
        }
    }

    public static class PathExtensions
    {
        /// <summary>The path relative to the folder (called as PathExtensions.GetRelativePath(folder, path) and as folder.GetRelativePath(path)).</summary>
        public static string GetRelativePath(this string relativeTo, string path)
        {
            return System.IO.Path.GetRelativePath(relativeTo, path);
        }
    }
}
