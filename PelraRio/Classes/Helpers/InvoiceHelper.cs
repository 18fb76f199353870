using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers
{
    public static class InvoiceHelper
    {
        /// <summary>
        /// The invoice total of a set of orders: the sum of each order's total price under the
        /// department's price settings.
        /// </summary>
        public static decimal TotalInvoice(this List<Orders> orders, PriceCalculationSettings priceSettings)
        {
            return orders.Sum(order => order.TotalPrice(priceSettings));
        }
    }
}
