/*
 * Turns an Invoices entity into a response object. The mapping constructor copies the invoice's
 * scalar fields one to one and wraps its related client and project in ClientSlimViewV2 and
 * ProjectSlimViewV2, so the response carries only those nested summaries and not the related
 * entities themselves. The parameterless constructor leaves every property at its default so the
 * object can also be filled through its setters.
 */
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.APIModels.Response
{
    public class InvoiceCollectionView
    {
        public InvoiceCollectionView()
        {

        }
        public InvoiceCollectionView(Invoices invoice)
        {
            // A null invoice returns an all-default instance (Id 0, InvoiceAmount 0, null strings,
            // dates and nested views) instead of throwing.
            if (invoice == null) return;
            Id = invoice.Id;
            RecordCreated = invoice.RecordCreated;
            RecordDeleted = invoice.RecordDeleted;
            RefNo = invoice.RefNo;
            Status = invoice.Status;
            Remarks = invoice.Remarks;
            FromDate = invoice.FromDate;
            ToDate = invoice.ToDate;
            InvoiceDate = invoice.InvoiceDate;
            DueDate = invoice.DueDate;
            CompletedDate = invoice.CompletedDate;
            InvoiceAmount = invoice.InvoiceAmount;
            InvoiceNumber = invoice.InvoiceNumber;
            PaymentType = invoice.PaymentType;
            Type = invoice.Type;

            // Client and Project stay null when the invoice has no related entity, so callers must
            // check them before use.
            if (invoice.Client != null)
            { Client = new ClientSlimViewV2(invoice.Client); }

            if (invoice.Project != null)
            { Project = new  ProjectSlimViewV2(invoice.Project);}
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public decimal InvoiceAmount { get; set; }
        public string InvoiceNumber { get; set; }
        public string PaymentType { get; set; }
        public InvoiceTypes? Type { get; set; }
        public ClientSlimViewV2 Client { get; set; }
        public ProjectSlimViewV2 Project { get; set; }
    }
}
