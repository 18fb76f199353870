namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short payment shape; InvoiceView lists an invoice's payments with it.
    /// </summary>
    public class PaymentSlimView
    {
    }
}
