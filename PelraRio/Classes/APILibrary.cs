using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Utilities;
using PelraRio.SQL;

namespace PelraRio.Classes
{
    /// <summary>
    /// Helpers of the partner APIs (Torrinix).
    /// </summary>
    public static class APILibrary
    {
        /// <summary>
        /// The base unit price of a product for a client and project in a department of a yard: the
        /// value of the price list row the price manager picks for them, else the product's own unit
        /// price; null for a product that does not exist.
        /// </summary>
        public static decimal? ProductBasePrice(int? clientId, int? projectId, int departmentId, DateTime date, int? productId, int yardId)
        {
            using (var ctx = new DBAccess().GetContext(yardId))
            {
                var product = ctx.Products.SingleOrDefault(p => p.Id == productId);
                if (product == null)
                    return null;
                var settings = new AppSettingsManager(ctx).GetPriceManagerSettings(departmentId);
                var item = new PriceManager(ctx, settings).ProductBasePriceList(product, departmentId, clientId, projectId, date);
                return item == null ? product.UnitPrice : item.Value;
            }
        }
    }
}
