namespace PelraRio.Common.BOExtensions.WeighingSystem.SharedRequestModels
{
    /// <summary>
    /// Carries a card token and a hosted payments account id for filing a card.
    /// </summary>
    public class AddCardToFileRequest
    {
        public string? FullsteamToken { get; set; }
        public string? HostedPaymentsAccountId { get; set; }
    }
}
