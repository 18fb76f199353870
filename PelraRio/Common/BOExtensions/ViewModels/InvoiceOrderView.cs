/*
 * Summarises one order for invoicing: its id and running number, its total under the given price
 * settings, a single ticket date, and client and project views when they are available.
 */
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    public class InvoiceOrderView
    {
        public InvoiceOrderView() { }
        public InvoiceOrderView(Orders o, PriceCalculationSettings priceSettings)
        {
            if (o == null)
            {
                return;
            }
            TicketId = o.Id;
            TicketNumber = (int)o.DepRunningNo;
            TicketAmount = o.TotalPrice(priceSettings);
            // Takes the first date present: delivery date, then finished time, then the later
            // weighing time. Example: with neither date set, S1 10:05 and S2 09:50 give 10:05.
            // With S2 null the chain falls through to S1DateTime, which ends it, so TicketDate
            // always gets a value.
            TicketDate = o.DeliveryDate ?? o.FinishedDateTime ?? (o.S2DateTime != null && o.S1DateTime > o.S2DateTime ? o.S1DateTime : o.S2DateTime) ?? o.S1DateTime;
            // A loaded Client entity is preferred, and otherwise the client is built from the
            // order's own client columns. With no ClientId, Client stays null.
            if (o.Client != null)
            {
                Client = new ClientSlimViewV2(o.Client);
            }
            else if (o.ClientId != null)
            {
                Client = new ClientSlimViewV2(o, ClientType.Client);
            }
            if (o.Project != null)
            {
                Project = new ProjectSlimViewV2(o.Project);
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
