using System;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    /// <summary>
    /// Extension class for the business logic class
    /// </summary>
    public static class OrderLinesExtensions
    {
        /// <summary>
        /// Method to return the gross date:
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static DateTime? GetGrossDateTime(this OrderLines self)
        {
            // The heavier weighing counts as gross, whichever order it was taken in; a null weight
            // is treated as zero, and equal weights make S2 the gross and S1 the tare.
            if ((self.S1Weight ?? default) > (self.S2Weight ?? default))
            {
                return self.S1DateTime;
            }

            return self.S2DateTime;
        }

        /// <summary>
        /// Method to return tare date:
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static DateTime? GetTareDateTime(this OrderLines self)
        {
            if ((self.S1Weight ?? default) > (self.S2Weight ?? default))
            {
                return self.S2DateTime;
            }

            return self.S1DateTime;
        }

        /// <summary>
        /// Method to return the gross weight:
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static decimal? GetGrossWeight(this OrderLines self)
        {
            if ((self.S1Weight ?? default) > (self.S2Weight ?? default))
            {
                return self.S1Weight;
            }

            return self.S2Weight;
        }

        /// <summary>
        /// Method to return the tare weight:
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static decimal? GetTareWeight(this OrderLines self)
        {
            if ((self.S1Weight ?? default) > (self.S2Weight ?? default))
            {
                return self.S2Weight;
            }

            return self.S1Weight;
        }

        /// <summary>
        /// Method to return net weight
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static decimal GetNetWeight(this OrderLines self)
        {
            int roundingFactor = 100;

            // Net is the absolute weight difference minus any adjustment, e.g. |12000 - 4000| -
            // 100 = 7900.
            decimal netWeight = Math.Abs((self.S1Weight ?? default) - (self.S2Weight ?? default))
                                - (self.AdjustmentWeight ?? default);

            // A rejected percent from 0 to 100 takes that share of the unadjusted difference,
            // rounded to 2 places: 10% of 8000 removes 800, giving 7100. A null or out-of-range
            // percent leaves net unchanged.
            if (self.RejectedPercent >= 0 && self.RejectedPercent <= roundingFactor)
            {
                netWeight -= Math.Round((Math.Abs((self.S1Weight ?? default) - (self.S2Weight ?? default)) * self.RejectedPercent.Value) / 100, 2);
            }

            return netWeight;
        }
    }
}
