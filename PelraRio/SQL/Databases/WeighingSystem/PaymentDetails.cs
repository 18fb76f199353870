/*
 * One allocation of a payment's amount to a client, and optionally to an order or invoice.
 * PaymentID ties it to its Payments row, and OrderID and InvoiceID match the Order and Invoice
 * navigations.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class PaymentDetails
    {
        public int Id                   { get; set; }
        public DateTime RecordCreated  { get; set; }
        public DateTime RecordEdited   { get; set; }
        /// <summary>
        /// Not nullable here, unlike most entities in this namespace, so an unset value reads as
        /// false.
        /// </summary>
        public bool RecordDeleted      { get; set; }
        public int ClientID             { get; set; }
        public int? UserID               { get; set; }
        /// <summary>
        /// Both are nullable, so an allocation may point at an order, an invoice, both or neither.
        /// </summary>
        public int? OrderID              { get; set; }
        public int? InvoiceID            { get; set; }
        public int PaymentID            { get; set; }
        public decimal Amount            { get; set; }
        public PaymentDetailsType Type  { get; set; }
        public string HostName          { get; set; }
        /// <summary>
        /// The allocation's state; only "Complete" ones count toward an invoice's paid balance.
        /// </summary>
        public string State             { get; set; }

        public Payments Payment     { get; set; }
        public Orders Order         { get; set; }
        public Invoices Invoice     { get; set; }
    }
}
