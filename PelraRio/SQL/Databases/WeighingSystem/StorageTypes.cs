namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Kind of storage in Storages.StorageType, stored as an int. The numbers are set by the
    /// weighing system and passed through as they are; no code here needs them by name.
    /// </summary>
    public enum StorageTypes
    {
    }
}
