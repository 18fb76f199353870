using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem;

public static class W8OrderLinesExtensions
{
    /// <summary>
    /// This returns the total gross amount of the transaction, including VAT.  VAT rounding can be done at the
    /// line item or at the document level.
    /// </summary>
    /// <param name="useDocumentLevelRounding"> Set to true to leave VAT unrounded per line item </param>
    public static decimal TotalPrice(this ICollection<OrderLines> self, bool useDocumentLevelRounding)
    {
        if (self.Count == 0)
        {
            return decimal.Zero;
        }

        decimal sum = default;
        foreach (OrderLines line in self)
        {
            sum += line.TotalPrice(useDocumentLevelRounding);
        }
        return sum;
    }

    public static decimal TotalNetPrice(this ICollection<OrderLines> self)
    {
        if (self.Count == 0)
        {
            return decimal.Zero;
        }
        else
        {
            decimal sum = default;
            foreach (OrderLines line in self)
            {
                // Each line's net price is rounded to two places before summing.
                sum += line.TotalNetPrice(true);
            }
            return sum;
        }
    }

    /// <summary>
    /// With line-level rounding each VAT rate is rounded to two places on its own line; with
    /// document-level rounding the VAT keeps its full precision.
    /// </summary>
    public static decimal TotalPrice(this OrderLines self, bool useDocumentLevelRounding)
    {
        //  Always use document-level rounding for the base price if the client is configured to use 
        //  document-level rounding (this option only kicks in for VAT)
        return self.TotalNetPrice(true) + self.TotalVAT(!useDocumentLevelRounding);
    }

    public static decimal TotalNetPrice(this OrderLines self, bool rounded = false)
    {
        if (self.RecordDeleted == true)
        {
            return decimal.Zero;
        }

        if (rounded == false)
        {
            return self.BaseAmount ?? decimal.Zero;
        }
        else
        {
            return Math.Round(self.BaseAmount ?? decimal.Zero, 2, MidpointRounding.AwayFromZero);
        }
    }

    public static decimal TotalVAT(this ICollection<OrderLines> self, bool useDocumentLevelRounding)
    {
        decimal sum = default;
        foreach (OrderLines line in self)
        {
            // The flag is inverted: document-level rounding means the lines are not rounded.
            sum += line.TotalVAT(!useDocumentLevelRounding);
        }
        return sum;
    }

    public static decimal TotalVAT(this OrderLines self, bool rounded = false)
    {
        if (self.RecordDeleted == true)
        {
            return decimal.Zero;
        }

        // VAT is always worked out on the rounded net price.
        decimal vatBase = self.TotalNetPrice(true)!;
        decimal vatTotal = default;

        // Example: a base of 10.05 at 5% and 2.5% gives 0.50 + 0.25 = 0.75 when rounded, and
        // 0.75375 unrounded.
        if (rounded)
        {
            vatTotal = Math.Round(vatBase * (self.Vatpercent ?? 0) / 100.0M, 2, MidpointRounding.AwayFromZero);
            vatTotal += Math.Round(vatBase * (self.Vat2percent ?? 0) / 100.0M, 2, MidpointRounding.AwayFromZero);

        }
        else
        {
            vatTotal = vatBase * (((self.Vatpercent ?? 0.0M) + (self.Vat2percent ?? 0.0M)) / 100.0M);
        }

        return vatTotal;
    }

    /// <summary>
    /// Net weight is the absolute value of S2 - S1 - adjustment, less the rejected share of the
    /// gross difference rounded to two places. Example: S1 1000, S2 3000, no adjustment, 25%
    /// rejected gives 2000 - 500 = 1500.
    /// </summary>
    public static decimal TotalNetWeight(this OrderLines self)
    {
        // Used as the top of the allowed percent range, not for rounding; percentages outside 0 to
        // 100 are ignored.
        const int ROUNDING_DEGREES = 100;
        decimal netWeight = Math.Abs((self.S2Weight ?? 0.0M) - (self.S1Weight ?? 0.0M) - (self.AdjustmentWeight ?? 0.0M));

        // Rejected Percent is stored as 0.0 to 100.0)
        if (self.RejectedPercent != null && (decimal)self.RejectedPercent >= 0 && (decimal)self.RejectedPercent <= ROUNDING_DEGREES)
        {

            //  Rejected Percent stored as whole number, need raw decimal ie. 75% is 75, but need 0.75 for math.
            netWeight = netWeight - Math.Round(Math.Abs((decimal)self.RejectedPercent! / 100 * ((self.S1Weight ?? 0.0M) - (self.S2Weight ?? 0.0M))), 2);
        }

        return netWeight;
    }

}
