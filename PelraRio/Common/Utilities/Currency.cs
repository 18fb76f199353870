/*
 * Rounds a decimal price to a chosen currency unit, resolving midpoints away from zero. Dollar,
 * dime and cent round to 0, 1 or 2 decimal places; nickel, quarter and half-dollar scale up, round
 * to whole, then scale back.
 */
using System;

namespace PelraRio.Common.Utilities
{
    public static class Currency
    {
        /// <summary>
        /// round to required price
        /// </summary>
        public static decimal RoundCurrency(decimal totalPrice, RoundToCurrencyType roundingType)
        {
            switch (roundingType)
            {
                case RoundToCurrencyType.Dollar:
                    return Math.Round(totalPrice, 0, MidpointRounding.AwayFromZero);
                case RoundToCurrencyType.Dime:
                    return Math.Round(totalPrice, 1, MidpointRounding.AwayFromZero);
                case RoundToCurrencyType.Cent:
                    return Math.Round(totalPrice, 2, MidpointRounding.AwayFromZero);
                case RoundToCurrencyType.Nickel:
                    // Scaling by 20 makes each nickel one whole unit, e.g. 1.125 becomes 22.5,
                    // rounds to 23, giving 1.15.
                    return Math.Round(totalPrice * 20, MidpointRounding.AwayFromZero) / 20;
                case RoundToCurrencyType.Quarter:
                    return Math.Round(totalPrice * 4, MidpointRounding.AwayFromZero) / 4;
                case RoundToCurrencyType.HalfDollar:
                    return Math.Round(totalPrice * 2, MidpointRounding.AwayFromZero) / 2;
                // Any other enum value falls back to cent rounding.
                default:
                    return Math.Round(totalPrice, 2, MidpointRounding.AwayFromZero);
            }
        }
    }
}
