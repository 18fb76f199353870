namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// How a department's card or ACH processing fee is worked out; stored as an int. A department
    /// without a type is charged as FlatFee.
    /// </summary>
    public enum ProcessingFeeType
    {
        FlatFee,
        Percentage,
        FlatPlusPercentage
    }
}
