/*
 * Copies the ticket-level columns of an Orders row into a flat shape. It reads only values held on
 * the ticket row, including the stored client and project names, and touches no navigation
 * property, so nothing has to be loaded with the order. TicketTotal is left unset here.
 */
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short ticket shape used in lists and inside invoices: the ticket's own number, dates,
    /// status and the party names stored on it. OrderView adds the related rows and lines.
    /// </summary>
    public class OrderSlimView
    {
        public OrderSlimView() { }

        /// <summary>
        /// A null order returns early: Id, DepartmentId and Status stay 0 and S1DateTime,
        /// RecordCreated and RecordEdited stay at DateTime.MinValue.
        /// </summary>
        public OrderSlimView(Orders o)
        {
            if (o == null)
            {
                return;
            }
            Id = o.Id;
            RecordCreated = o.RecordCreated;
            RecordEdited = o.RecordEdited;
            RecordDeleted = o.RecordDeleted;
            DepartmentId = o.DepartmentId;
            DepRunningNo = o.DepRunningNo;
            Status = o.Status;
            // In the Scaleit reports Direction true counts as weighed in, while false or null
            // counts as weighed out.
            Direction = o.Direction;
            S1DateTime = o.S1DateTime;
            S2DateTime = o.S2DateTime;
            // A null FinishedDateTime marks a ticket still open; the on-site report selects orders
            // on exactly this.
            FinishedDateTime = o.FinishedDateTime;
            DeliveryDate = o.DeliveryDate;
            InvoiceNumber = o.InvoiceNumber;
            ClientId = o.ClientId;
            ClientName = o.ClientName;
            ProjectId = o.ProjectId;
            ProjectName = o.ProjectName;
            VehicleId = o.VehicleId;
            VehicleRegNo = o.VehicleRegNo;
            PriceStructure = o.PriceStructure;
            MinimumCharge = o.MinimumCharge;
            Surtax = o.Surtax;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int DepartmentId { get; set; }
        public int? DepRunningNo { get; set; }
        public int Status { get; set; }
        public bool? Direction { get; set; }
        public DateTime S1DateTime { get; set; }
        public DateTime? S2DateTime { get; set; }
        public DateTime? FinishedDateTime { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string InvoiceNumber { get; set; }
        public int? ClientId { get; set; }
        public string ClientName { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int? VehicleId { get; set; }
        public string VehicleRegNo { get; set; }
        public string PriceStructure { get; set; }
        public decimal? MinimumCharge { get; set; }
        public decimal? Surtax { get; set; }
        /// <summary>
        /// Set only by OrderView's priced constructor; null otherwise.
        /// </summary>
        public decimal? TicketTotal { get; set; }
    }
}
