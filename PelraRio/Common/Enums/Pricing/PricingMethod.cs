namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// A way PriceManager prices an order line. An order's PriceStructure lists them as ints, tried
    /// in that order; an empty structure means all of them in this order.
    /// </summary>
    public enum PricingMethod
    {
        ManualPrice,
        ProductLimitPrice,
        ProductMinimumPrice,
        DepartmentMinimumPrice,
        Normal
    }
}
