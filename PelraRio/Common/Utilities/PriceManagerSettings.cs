/*
 * Holds pricing-related flags and values as settable auto-properties with no validation, so unset
 * members stay false, zero or the enum's zero value.
 */
using PelraRio.Common.Enums.General;

namespace PelraRio.Common.Utilities
{
  public class PriceManagerSettings
  {
    public bool ProductMinTotalExcludesTax { get; set; }

    public bool UseAdvancedPriceLists { get; set; }

    public decimal MinimumTicketCharge { get; set; }

    public bool AllowNegativeNetWeights { get; set; }

    public BusinessTypes BusinessType { get; set; }
  }
}
