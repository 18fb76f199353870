/*
 * Null-safe emptiness checks for arrays and collections, where null counts as empty.
 */
namespace PelraRio.Common.Helpers
{
    public class CollectionHelper
    {
        #region METHODS

        public static bool IsNullOrEmpty<T>(T[] array)
        {
            return ((array == null) || (array.Length == 0));
        }

        public static bool IsNullOrEmpty<T>(ICollection<T>? collection)
        {
            return ((collection == null) || (collection.Count == 0));
        }

        /// <summary>
        /// Exact negation of IsNullOrEmpty, so a null collection has no values.
        /// </summary>
        public static bool HasValues<T>(ICollection<T>? collection)
        {
            return !IsNullOrEmpty<T>(collection);
        }

        #endregion
    }
}
