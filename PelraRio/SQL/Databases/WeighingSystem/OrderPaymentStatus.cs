namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Payment state of an order in Orders.PaidStatus, stored as an int and set from the order's
    /// payment details. PaidOut means fully paid, or exported without payment details.
    /// </summary>
    public enum OrderPaymentStatus
    {
        UNPAID,
        PARTIALLY_PAID,
        PARTIALLY_PAID_BY_CARD,
        FULLY_PAID_BY_CARD,
        PaidOut
    }
}
