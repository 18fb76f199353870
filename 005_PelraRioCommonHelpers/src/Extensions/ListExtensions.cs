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
    }
}
