using System;
using System.Collections.Generic;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// One ticket (order) of a v2 report with its totals and its order lines, as the report
    /// groupings read it.
    /// </summary>
    public class ReportGroupTicketView
    {
        public ReportGroupTicketView()
        {
        }

        /// <summary>
        /// Copy of another ticket row; giving the copy a narrowed OrderLines list leaves the
        /// original's list alone.
        /// </summary>
        public ReportGroupTicketView(ReportGroupTicketView ticket)
        {
            TicketId = ticket.TicketId;
            RecordCreated = ticket.RecordCreated;
            ClientId = ticket.ClientId;
            ClientName = ticket.ClientName;
            ProjectId = ticket.ProjectId;
            ProjectName = ticket.ProjectName;
            VehicleId = ticket.VehicleId;
            VehicleName = ticket.VehicleName;
            LicensePlate = ticket.LicensePlate;
            ZoneID = ticket.ZoneID;
            ZoneName = ticket.ZoneName;
            Custom2 = ticket.Custom2;
            TicketWeight = ticket.TicketWeight;
            TicketPrice = ticket.TicketPrice;
            TicketPriceWithTax = ticket.TicketPriceWithTax;
            StateFeeTotal = ticket.StateFeeTotal;
            OrderLines = ticket.OrderLines;
        }

        public int TicketId { get; set; }
        public DateTime? RecordCreated { get; set; }
        public int? ClientId { get; set; }
        public string ClientName { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int? VehicleId { get; set; }
        public string VehicleName { get; set; }
        public string LicensePlate { get; set; }
        public int? ZoneID { get; set; }
        public string ZoneName { get; set; }
        public string Custom2 { get; set; }
        public decimal? TicketWeight { get; set; }
        public decimal? TicketPrice { get; set; }
        public decimal? TicketPriceWithTax { get; set; }
        public decimal? StateFeeTotal { get; set; }
        public List<OrderLineSlimView> OrderLines { get; set; }
    }
}
