/*
 * A payment by a client, holding its value, fee, type and payment-provider references. It links to
 * the client and an optional order, and owns the PaymentDetails rows that split it across orders
 * or invoices. No constructor sets PaymentDetails, so on a new object that collection is null
 * until it is assigned or loaded.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Payments
    {
        public int Id                                   { get; set; }
        /// <summary>
        /// Raw byte array; compare it by content, because == on arrays compares only references.
        /// </summary>
        public byte[] RecordVersion                     { get; set; }
        public DateTime RecordCreated                  { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so if it is never set it holds DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime RecordEdited                   { get; set; }
        public bool? RecordDeleted                      { get; set; }
        public int? OrderId                              { get; set; }
        public int? ClientId                             { get; set; }
        public DateTime PaymentDateTime                { get; set; }
        public decimal Value                            { get; set; }
        public decimal ProcessingFee                    { get; set; }
        public string Remarks                           { get; set; }
        public string Info                              { get; set; }
        public string HostName                          { get; set; }
        /// <summary>
        /// Nullable enum: null means no type is set, which is not the same as the enum's zero
        /// value.
        /// </summary>
        public PaymentTypes? Type                        { get; set; }
        public string TransactionID                     { get; set; }
        public int? ExportedID                           { get; set; }
        /// <summary>
        /// Nullable, while Balance is not; adding a null here to a decimal gives null, for example
        /// 10m + null is null.
        /// </summary>
        public decimal? ValueFromClientBalance          { get; set; }
        public decimal Balance                          { get; set; }
        public string CheckNumber                       { get; set; }
        public string MerchantID                       { get; set; }
        public int? RefundForID                          { get; set; }
        public int? IW8UserID                            { get; set; }
        public string IW8UserName                       { get; set; }

        public Clients Client                                   { get; set; }
        public Orders Order                                     { get; set; }
        public ICollection<PaymentDetails> PaymentDetails       { get; set; }
    }
}
