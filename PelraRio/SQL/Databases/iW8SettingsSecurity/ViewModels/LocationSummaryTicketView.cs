/*
 * Builds a summary ticket from a weighing system order. It copies the order's numbers, vehicle,
 * client and times, and turns each order line, in order, into a LocationSummaryLineView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// A ticket of a location summary, with its weighing lines.
    /// </summary>
    public class LocationSummaryTicketView
    {
        public LocationSummaryTicketView() { }

        public LocationSummaryTicketView(Orders order)
        {
            Id = order.Id;
            DepartmentId = order.DepartmentId;
            DepRunningNo = order.DepRunningNo;
            Status = order.Status;
            VehicleRegNo = order.VehicleRegNo;
            ClientName = order.ClientName;
            // An order without a loaded User gives a null UserName rather than an error.
            UserName = order.User?.Name;
            S1DateTime = order.S1DateTime;
            S2DateTime = order.S2DateTime;
            FinishedDateTime = order.FinishedDateTime;
            DeliveryDate = order.DeliveryDate;
            // OrderLines must be loaded: a null list throws here, while an empty list gives an
            // empty OrderLines.
            OrderLines = order.OrderLines.Select(line => new LocationSummaryLineView(line)).ToList();
        }

        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public int? DepRunningNo { get; set; }
        public int Status { get; set; }
        public string VehicleRegNo { get; set; }
        public string ClientName { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Not nullable, unlike S2DateTime, because it is copied from an order field that is itself
        /// not nullable.
        /// </summary>
        public DateTime S1DateTime { get; set; }
        public DateTime? S2DateTime { get; set; }
        public DateTime? FinishedDateTime { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public List<LocationSummaryLineView> OrderLines { get; set; }
    }
}
