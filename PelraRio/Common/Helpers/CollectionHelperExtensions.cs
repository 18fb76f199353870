/*
 * Thin extension wrappers that pass the collection, null included, straight to CollectionHelper,
 * so both call forms give the same answer.
 */
namespace PelraRio.Common.Helpers
{
    /// <summary>
    /// CollectionHelper's checks in extension form: list.IsNullOrEmpty(), list.HasValues().
    /// </summary>
    public static class CollectionHelperExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T>? self)
        {
            return CollectionHelper.IsNullOrEmpty(self);
        }

        public static bool HasValues<T>(this ICollection<T>? self)
        {
            return CollectionHelper.HasValues(self);
        }
    }
}
