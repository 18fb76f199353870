/*
 * Returns T for a closed Nullable<T>, so int? gives int, and returns null for every other type,
 * including plain int and the open Nullable<>.
 */
namespace PelraRio.SQL.Extensions
{
    public static class TypeExtensions
    {
        public static Type GetUnderlyingType(this Type self)
        {
            Type underlyingType = null;
            if (self.IsGenericType && !self.IsGenericTypeDefinition && self.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                underlyingType = self.GetGenericArguments()[0];
            }

            return underlyingType;
        }
    }
}
