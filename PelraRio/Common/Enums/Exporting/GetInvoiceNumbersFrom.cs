namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// Where an accounting export takes invoice numbers from; stored as an int in the department's
    /// "GetInvoiceNumbersFrom" app setting (default 0).
    /// </summary>
    public enum GetInvoiceNumbersFrom
    {
        None,
        Orders,
        Exporter,
        AutoAssign
    }
}
