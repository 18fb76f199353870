namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// How a department's surtax is applied; stored as an int in its "DepartmentSurtaxType" app
    /// setting (default 0).
    /// </summary>
    public enum SurtaxType
    {
        TaxOnOrder,
        TaxOnInvoice,
        OFFSET = TaxOnOrder,
        APPLIED_ABSOLUTE = TaxOnInvoice
    }
}
