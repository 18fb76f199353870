namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short ticket shape; InvoiceView lists an invoice's tickets with it.
    /// </summary>
    public class OrderSlimView
    {
    }
}
