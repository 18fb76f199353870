/*
 * Names currency rounding increments; their implicit values run 0 to 5 in declared order.
 */
namespace PelraRio.Common.Utilities
{
  public enum RoundToCurrencyType
  {
    Dollar,
    Dime,
    Cent,
    Nickel,
    Quarter,
    HalfDollar
  }
}
