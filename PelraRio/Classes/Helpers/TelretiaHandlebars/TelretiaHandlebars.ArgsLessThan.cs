/*
 * Compares two values numerically by parsing their string forms as decimals, and returns false
 * when either value is null.
 */
namespace PelraRio.Classes.Helpers.TelretiaHandlebars;

public partial class TelretiaHandlebars
{
  public static bool ArgsLessThan(dynamic lparam, dynamic rparam)
  {
    if (lparam == null || rparam == null) return false;

    // Try to convert these both to numbers
    if (!decimal.TryParse(lparam.ToString(), out decimal left)) throw new InvalidCastException($"Failed to parse lparam value of {lparam} as decimal");
    if (!decimal.TryParse(rparam.ToString(), out decimal right)) throw new InvalidCastException($"Failed to parse rparam value of {rparam} as decimal");

    return left < right;
  }
}
