namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// The department's "OneInvoicePer" app setting, kept as its stored int.
    /// </summary>
    public enum OneInvoicePer
    {
    }
}
