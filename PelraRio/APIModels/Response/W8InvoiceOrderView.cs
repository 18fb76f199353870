/*
 * Flattens an order into a slim invoice row with its id, running number, total price under the
 * given price settings, one ticket date, and slim client and project views when available. A null
 * order leaves every property at its default.
 */
using System;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class W8InvoiceOrderView
    {
        public W8InvoiceOrderView()
        {
        }

        public W8InvoiceOrderView(Orders? o, PriceCalculationSettings priceSettings)
        {
            if (o == null) return;

            this.TicketId = o.Id;
            this.TicketNumber = o.DepRunningNo.Value;
            this.TicketAmount = o.TotalPrice(priceSettings, false);
            // Takes the delivery date first, then the finished time, then the later weighing time;
            // a null S2 picks S1, so S1 10:00 and S2 10:30 give 10:30. Throws when all of these
            // are null.
            this.TicketDate = o.DeliveryDate ?? o.FinishedDateTime ?? (o.S2DateTime == null || o.S1DateTime > o.S2DateTime ? o.S1DateTime : o.S2DateTime).Value;
            if (o.Client != null)
            {
                this.Client = new ClientSlimViewV2(o.Client);
            }
            else if (o.ClientId.HasValue)
            {
                this.Client = new ClientSlimViewV2(o, ClientType.MAIN);
            }

            if (o.Project != null)
            {
                this.Project = new ProjectSlimViewV2(o.Project);
            }
        }

        public int TicketId { get; set; }
        public int TicketNumber { get; set; }
        public decimal? TicketAmount { get; set; }
        public DateTime TicketDate { get; set; }
        public ClientSlimViewV2 Client { get; set; }
        public ProjectSlimViewV2 Project { get; set; }
    }
}
