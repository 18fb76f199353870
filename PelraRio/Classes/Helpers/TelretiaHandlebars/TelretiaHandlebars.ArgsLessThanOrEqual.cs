/*
 * Compares two values numerically by parsing each one's text as a decimal, checking nulls first,
 * and reports whether the left is at most the right.
 */
using HandlebarsDotNet;
using Newtonsoft.Json.Linq;
using System;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        public static bool ArgsLessThanOrEqual(dynamic lparam, dynamic rparam)
        {
            // Two nulls count as equal, so true.
            if (lparam == null && rparam == null)
            {
                return true;
            }

            if (lparam == null || rparam == null)
            {
                return false;
            }

            decimal left = 0;
            decimal right = 0;

            // Any value whose text parses works, and parsing follows the current culture;
            // unparseable text throws rather than returning false.
            if (decimal.TryParse(lparam.ToString(), out left) == false)
            {
                throw new InvalidCastException(string.Format("Failed to parse {0} as decimal", (object)lparam));
            }
            if (decimal.TryParse(rparam.ToString(), out right) == false)
            {
                throw new InvalidCastException(string.Format("Failed to parse {0} as decimal", (object)rparam));
            }

            // For example, "2" and 2.0 both become 2, giving true.
            return left <= right;
        }
    }
}
