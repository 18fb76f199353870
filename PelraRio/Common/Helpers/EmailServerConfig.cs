namespace PelraRio.Common.Helpers
{
    /// <summary>
    /// The sender of EmailHelper's mails and the outbound server settings.
    /// </summary>
    public class EmailServerConfig
    {
        public EmailAddress SendFrom { get; set; }
        public string OutboundServer { get; set; }
        public int OutboundPort { get; set; }
        public bool UseSSL { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
