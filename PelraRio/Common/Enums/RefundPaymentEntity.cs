namespace PelraRio.Common.Enums
{
    /// <summary>
    /// What a refund request's EntityId names: an invoice or an order whose payments are refunded,
    /// or a single payment. INVOICE is another name for Invoice.
    /// </summary>
    public enum RefundPaymentEntity
    {
        Invoice,
        Order,
        Payment,
        INVOICE = Invoice
    }
}
