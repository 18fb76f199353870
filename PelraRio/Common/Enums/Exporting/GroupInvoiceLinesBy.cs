namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// The department's "GroupInvoiceLinesBy" app setting, kept as its stored int.
    /// </summary>
    public enum GroupInvoiceLinesBy
    {
    }
}
