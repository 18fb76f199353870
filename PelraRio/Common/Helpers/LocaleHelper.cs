/*
 * Reads a client-supplied integer offset from the X-UTC-OFFSET request header.
 */
using Microsoft.AspNetCore.Http;

namespace PelraRio.Common.Helpers
{
    public static class LocaleHelper
    {
        public static int? GetUTCOffset(HttpRequest request)
        {
            string? x = request.Headers["X-UTC-OFFSET"];
            if (string.IsNullOrEmpty(x))
                return null;
            int val = 0;
            // A missing, empty or non-integer value such as "5.5" yields null.
            if (int.TryParse(x, out val))
                return val;
            return null;
        }
    }
}
