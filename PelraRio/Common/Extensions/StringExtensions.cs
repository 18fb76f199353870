using System.Globalization;

namespace PelraRio.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Escapes the text for a SQL string literal by doubling its single quotes: "O'Neil" gives
        /// "O''Neil".
        /// </summary>
        public static string SqlEncode(this string self)
        {
            return self.Replace("'", "''");
        }

        /// <summary>
        /// Parses the text as an int, returning defaultValue when it is null or not a number.
        /// For example "12".ToInt(0) gives 12 and "abc".ToInt(0) gives 0.
        /// </summary>
        public static int ToInt(this string self, int defaultValue)
        {
            int result;
            if (int.TryParse(self, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Parses the text as a decimal, returning defaultValue when it is null or not a number.
        /// </summary>
        public static decimal ToDecimal(this string self, decimal defaultValue)
        {
            decimal result;
            if (decimal.TryParse(self, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Capitalises the first letter of each word and lower-cases the rest, so "paid" and
        /// "PAID" both give "Paid".
        /// </summary>
        public static string ToTitleCase(this string self)
        {
            if (self == null)
                return null;
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(self.ToLowerInvariant());
        }

        /// <summary>
        /// True when the text is a non-empty, well-formed base64 string.
        /// </summary>
        public static bool IsBase64(this string self)
        {
            if (string.IsNullOrEmpty(self) || self.Length % 4 != 0)
                return false;
            return Convert.TryFromBase64String(self, new byte[self.Length], out _);
        }
    }
}
