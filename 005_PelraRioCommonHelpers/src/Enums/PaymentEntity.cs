namespace PelraRio.Common.Enums
{
    /// <summary>
    /// What a payment is shown against: an order, an invoice or the payment itself.
    /// </summary>
    public enum PaymentEntity
    {
        Order = 1,
        Invoice = 2,
        Payment = 3
    }
}
