namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Delivery state of an order in Orders.DeliveryStatus, stored as an int. The numbers are set
    /// by the weighing system and passed through as they are; no code here needs them by name.
    /// </summary>
    public enum OrderDeliveryStatuses
    {
    }
}
