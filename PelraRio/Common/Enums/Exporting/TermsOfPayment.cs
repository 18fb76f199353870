namespace PelraRio.Common.Enums.Exporting
{
    /// <summary>
    /// The department's "DefaultTerms" app setting (an int, default 0) read by the export helpers.
    /// </summary>
    public enum TermsOfPayment
    {
        DueOnReceipt,
        Net15,
        Net30,
        ReferToClient
    }
}
