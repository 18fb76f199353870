namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// What the weighing system does when a client goes over its credit limit; stored in
    /// CreditLimits.Reaction as an int. Limits made through the API always show a warning.
    /// </summary>
    public enum CreditLimitReaction
    {
        ShowWarningMessage
    }
}
