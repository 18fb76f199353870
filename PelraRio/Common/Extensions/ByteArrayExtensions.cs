namespace PelraRio.Common.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Lower-case hex text of the bytes, two characters per byte (the usual form of an MD5 hash).
        /// </summary>
        public static string ToHex(this byte[] self)
        {
            return Convert.ToHexString(self).ToLowerInvariant();
        }
    }
}
