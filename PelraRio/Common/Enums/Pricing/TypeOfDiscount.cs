namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// An order line's kind of discount, stored as an int in OrderLines.DiscountType; any other
    /// value is a fixed amount.
    /// </summary>
    public enum TypeOfDiscount
    {
        PercentageDiscount
    }
}
