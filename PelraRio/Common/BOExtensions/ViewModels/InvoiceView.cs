/*
 * Maps an invoice entity to response views in two layers. InvoiceSlimView copies the core
 * identity, date, party and amount fields. InvoiceView runs that constructor first and adds
 * reference, type, remarks, payment types and nested client and project views. Neither constructor
 * fills Payments or Orders, so they stay null unless assigned afterwards.
 */
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Utilities;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    public class InvoiceView : InvoiceSlimView
    {
        public InvoiceView() { }
        /// <summary>
        /// The base constructor already handles null, but its early return does not skip this body,
        /// so the check is repeated here.
        /// </summary>
        public InvoiceView(Invoices invoice) :
            base(invoice
            )
        {
            if (invoice == null)
            {
                return;
            }
            RecordEdited = invoice.RecordEdited;
            RefNo = invoice.RefNo;
            Type = invoice.Type;
            CompletedDate = invoice.CompletedDate;
            Remarks = invoice.Remarks;
            PaymentType = invoice.GetPaymentTypes();
            // Nested views are created only when the related entities are loaded. Otherwise Client
            // and Project stay null, even when ClientId or ProjectId has a value in the slim
            // fields.
            if (invoice.Client != null)
            {
                Client = new ClientSlimViewV2(invoice.Client);
            }
            if (invoice.Project != null)
            {
                Project = new ProjectSlimViewV2(invoice.Project);
            }
        }
        public DateTime RecordEdited { get; set; }
        public int? RefNo { get; set; }
        public string Remarks { get; set; }
        public InvoiceTypes? Type { get; set; }
        public DateTime? CompletedDate { get; set; }
        public PaymentTypes[] PaymentType
        {
            get; set;
        }
        public ClientSlimViewV2 Client { get; set; }
        public ProjectSlimViewV2 Project { get; set; }
        public List<PaymentSlimView> Payments { get; set; }
        public List<OrderSlimView> Orders { get; set; }
    }

    public class InvoiceSlimView
    {
        public InvoiceSlimView() { }
        public InvoiceSlimView(Invoices invoice)
        {
            if (invoice == null)
            {
                return;
            }
            Id = invoice.Id;
            RecordCreated = invoice.RecordCreated;
            RecordDeleted = invoice.RecordDeleted;
            InvoiceDate = invoice.InvoiceDate;
            DueDate = invoice.DueDate;
            FromDate = invoice.FromDate;
            ToDate = invoice.ToDate;
            InvoiceNumber = invoice.InvoiceNumber;
            ClientId = invoice.ClientId;
            ClientName = invoice.ClientName;
            // ClientRefNo is the only slim field read through a related entity. It is null when
            // the invoice's Client is not loaded, even if ClientId has a value.
            ClientRefNo = invoice.Client?.RefNo;
            ProjectId = invoice.ProjectId;
            ProjectName = invoice.ProjectName;
            ProjectPO = invoice.ProjectPO;
            InvoiceAmount = invoice.InvoiceAmount;
            ExternalOrderID = invoice.ExternalOrderId;
            Status = invoice.Status;
        }
        /// <summary>
        /// Id, RecordCreated and RecordDeleted are non-nullable, so an empty view shows 0,
        /// DateTime.MinValue and false instead of null.
        /// </summary>
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool RecordDeleted { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string InvoiceNumber { get; set; }
        public string Status { get; set; }
        public int? ClientRefNo { get; set; }
        public int? ClientId { get; set; }
        public string ClientName { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectPO { get; set; }
        public decimal? InvoiceAmount { get; set; }
        public int? ExternalOrderID { get; set; }
    }
}
