/*
 * Holds an authentication token with its creation and expiry times, and a charge's net amount,
 * processing fee and total.
 */
namespace PelraRio.Common.BOExtensions.ViewModels;

public class ChargePayTokenView
{
    public string? AuthenticationToken { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Expires { get; set; }
    public decimal NetAmount { get; set; }
    public decimal ProcessingFee { get; set; }
    public decimal TotalAmount { get; set; }
}
