namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Which of an order's parties a client view is built from. Contractor is the order's Supplier
    /// and MAIN its Client, under the names some views use.
    /// </summary>
    public enum ClientType
    {
        Client,
        Supplier,
        Haulier,
        Contractor = Supplier,
        MAIN = Client
    }
}
