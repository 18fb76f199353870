/*
 * Carries a pricing method with a per-unit product price and a whole order-line price.
 */
using PelraRio.Common.Enums.Pricing;

namespace PelraRio.Common.Utilities
{
  public class PriceDetails
  {
    public PricingMethod Method;
    public decimal ProductUnitPrice;
    public decimal OrderLinePrice;
  }
}
