using HandlebarsDotNet;
using System;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Comparison that checks if the left parameter is greater or equal than the right parameter.
        /// </summary>
        /// <param name="lparam"></param>
        /// <param name="rparam"></param>
        /// <returns></returns>
        public static bool ArgsGreaterThanOrEqual(object lparam, object rparam)
        {
            // Two nulls are treated as equal
            if (lparam == null && rparam == null) return true;

            // A single null can't be compared
            if (lparam == null || rparam == null) return false;

            // Both values go through ToString and decimal.TryParse, so numeric types and numeric
            // strings compare alike; the parse uses the current culture, so "1,5" and "1.5" can
            // read differently.
            decimal leftSide, rightSide;
            // A non-numeric value throws rather than returning false, so the template render
            // fails.
            if (!decimal.TryParse(lparam.ToString(), out leftSide)) throw new InvalidCastException(String.Format("Failed to parse {0} as decimal", lparam)); // <-- Throw
            if (!decimal.TryParse(rparam.ToString(), out rightSide)) throw new InvalidCastException(String.Format("Failed to parse {0} as decimal", rparam)); // <-- Throw

            // Decimal keeps exact comparison, so "2.0" and 2 count as equal.
            return (leftSide >= rightSide);
        }
    }
}
