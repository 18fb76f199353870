namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Status of a ticket in Orders.Status (a plain int). 2 is a finished ticket, the status the
    /// ticket code sets when a ticket is completed and paid; the weighing system writes the other
    /// numbers, which have no name here.
    /// </summary>
    public enum OrderStatuses
    {
        CASH = 2,
        ClosedAndWeighed = CASH,
        FINISHED = CASH
    }
}
