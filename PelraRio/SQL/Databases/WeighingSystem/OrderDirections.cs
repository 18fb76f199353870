namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Direction of a ticket in Orders.Direction (a bit column): 1 (true) is a ticket weighed in,
    /// as ScaleTicketView shows it; anything else counts as out.
    /// </summary>
    public enum OrderDirections
    {
        IN = 1
    }
}
