namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// How far an invoice is paid; stored in Invoices.Status by name.
    /// </summary>
    public enum InvoiceStatuses
    {
        NotPaid,
        PaidPartial,
        PaidFull,
        PaidAuthorized,
        PaidPartialAuthorized
    }
}
