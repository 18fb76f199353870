namespace PelraRio.Common.Enums.General
{
    /// <summary>
    /// A department's kind of business, stored as an int in its "BusinessType" app setting.
    /// </summary>
    public enum BusinessTypes
    {
        Quarry,
        Waste
    }
}
