namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// Where an accounting export takes a product's name from; stored as an int in the department's
    /// "GetProductNamesFrom" app setting. Its default 0 names none of these, so the product's Name
    /// is used.
    /// </summary>
    public enum GetProductNamesFrom
    {
        InvoiceLineProductRefNo = 1,
        InvoiceLineProductGroupName,
        InvoiceLineProductTypeName,
        InvoiceLineAccountNo,
        InvoiceLineProductRemarks
    }
}
