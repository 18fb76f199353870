namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// The kind of a price list detail row, stored as an int in PriceListDetails.Type.
    /// </summary>
    public enum PriceListType
    {
        OrdinaryPrice,
        DiscountedPrice
    }
}
