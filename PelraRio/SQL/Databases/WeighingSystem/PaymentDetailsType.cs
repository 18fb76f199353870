namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Whether a PaymentDetails row puts money on an order or invoice or takes it back; stored as
    /// an int.
    /// </summary>
    public enum PaymentDetailsType
    {
        Payment,
        Refund
    }
}
