/*
 * Invoice row with audit columns, client and project details, a date range, amounts and an
 * optional external order id, the client and project also reachable through virtual navigation
 * properties. Most descriptive columns carry DisablePatch; RecordEdited, RecordDeleted, RefNo,
 * Status, Remarks, DueDate, CompletedDate and ExternalOrderId do not.
 */
using System;
using PelraRio.SQL.Attributes;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class Invoices
    {
        [DisablePatch]
        public int Id { get; set; }

        [DisablePatch]
        public byte[] RecordVersion { get; set; }

        [DisablePatch]
        public System.DateTime RecordCreated { get; set; }
        public System.DateTime RecordEdited { get; set; }
        /// <summary>
        /// A plain bool here, so it is only true or false, unlike the nullable RecordDeleted on the
        /// other record classes.
        /// </summary>
        public bool RecordDeleted { get; set; }
        public Nullable<int> RefNo { get; set; }
        public string Status { get; set; }

        [DisablePatch]
        public string ClientName { get; set; }


        [DisablePatch]
        public Nullable<int> ClientId { get; set; }

        [DisablePatch]
        public Nullable<System.DateTime> FromDate { get; set; }
        public string Remarks { get; set; }

        [DisablePatch]
        public Nullable<System.DateTime> ToDate { get; set; }

        [DisablePatch]
        public Nullable<System.DateTime> InvoiceDate { get; set; }

        public Nullable<System.DateTime> DueDate { get; set; }

        public Nullable<System.DateTime> CompletedDate { get; set; }

        [DisablePatch]
        public decimal InvoiceAmount { get; set; }

        [DisablePatch]
        public string InvoiceNumber { get; set; }

        [DisablePatch]
        public string PaymentType { get; set; }

        /// <summary>
        /// Nullable&lt;InvoiceTypes&gt; requires a value type, so null means no type has been set.
        /// </summary>
        [DisablePatch]
        public Nullable<InvoiceTypes> Type { get; set; }

        [DisablePatch]
        public Nullable<int> ProjectId { get; set; }

        [DisablePatch]
        public string ProjectPO { get; set; }

        [DisablePatch]
        public string ProjectName { get; set; }

        public Nullable<int> ExternalOrderId { get; set; }

        public virtual Clients Client { get; set; }

        public virtual Projects Project { get; set; }
    }
}
