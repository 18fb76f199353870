namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Kind of stock movement in StorageHistory.DocumentType, stored as an int. The stock queries
    /// start a storage's history at its first opening or receipt row (DocumentType 0 or 1); the
    /// weighing system writes the other numbers, which have no name here.
    /// </summary>
    public enum MovementType
    {
        Opening = 0,
        Receipt = 1
    }
}
