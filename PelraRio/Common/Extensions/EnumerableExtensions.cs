using System.Reflection;

namespace PelraRio.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Keeps the records whose property of the given name (matched ignoring case) passes the
        /// predicate. A record without that property gives the predicate null.
        /// </summary>
        public static IEnumerable<object> Where(this IEnumerable<object> self, string propertyName, Func<dynamic, bool> predicate)
        {
            return System.Linq.Enumerable.Where(self, record => predicate(GetPropertyValue(record, propertyName))).ToList();
        }

        /// <summary>
        /// Groups the records by the value of the property. With ignoreCase, text values that
        /// differ only by case fall in the same group.
        /// </summary>
        public static IEnumerable<IGrouping<object, object>> GroupBy(this IEnumerable<object> self, PropertyInfo property, bool ignoreCase)
        {
            IEqualityComparer<object> comparer = ignoreCase ? new IgnoreCaseComparer() : EqualityComparer<object>.Default;
            return System.Linq.Enumerable.GroupBy(self, record => property.GetValue(record), comparer).ToList();
        }

        private static object GetPropertyValue(object record, string propertyName)
        {
            PropertyInfo property = record?.GetType().GetProperties()
                .FirstOrDefault(prop => string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            return property?.GetValue(record);
        }

        private class IgnoreCaseComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => StringComparer.OrdinalIgnoreCase.Equals(x, y);

            public int GetHashCode(object obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
