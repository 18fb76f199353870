namespace PelraRio.Common.Enums
{
    /// <summary>
    /// What a recorded payment applies to (CreatePaymentRequest.ApplyToEntity, whose EntityIds
    /// name rows of it): invoices, orders, or a client whose balance it adds to (Payment). The
    /// payment views also take it to show the part of a payment that went to one invoice or order.
    /// </summary>
    public enum PaymentEntity
    {
        Invoice,
        Order,
        Payment
    }
}
