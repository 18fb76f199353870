namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Stored in ExternalOrders.Processed as an int. A new order holds 0, and the weighing screens
    /// list only orders below Processed, so the order of the numbers matters. HasTicket is set
    /// when a ticket is weighed against the order, Processed or Invoiced when it is invoiced.
    /// </summary>
    public enum ExternalOrderStatus
    {
        NotProcessed = 0,
        Processed = 1,
        HasTicket = 2,
        Invoiced = 3
    }
}
