namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// A unit's category, stored as an int in Units.Category (kilograms and tonnes are 0).
    /// </summary>
    public enum UnitCategory
    {
        Mass
    }
}
