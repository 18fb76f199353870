namespace PelraRio.Common.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Adds the value unless the list already contains it.
        /// </summary>
        public static void AddIfMissing<T>(this List<T> self, T value)
        {
            if (!self.Contains(value))
                self.Add(value);
        }

        /// <summary>
        /// Adds each item to a collection that has no AddRange of its own, such as an entity's
        /// navigation collection.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> self, IEnumerable<T> items)
        {
            foreach (T item in items)
                self.Add(item);
        }
    }
}
