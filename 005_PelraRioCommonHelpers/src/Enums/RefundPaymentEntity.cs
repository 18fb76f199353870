namespace PelraRio.Common.Enums
{
    /// <summary>
    /// What a refund request refunds: every payment of an order or an invoice, or one payment.
    /// </summary>
    public enum RefundPaymentEntity
    {
        Order = 1,
        Invoice = 2,
        INVOICE = Invoice,
        Payment = 3
    }
}
