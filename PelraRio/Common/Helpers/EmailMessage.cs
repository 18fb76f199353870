/*
 * Plain data holders for an outgoing mail. SendTo, CC and BCC hold EmailAddress pairs of address
 * and display name. CC, BCC and Attachments may be null. Attachments are ASP.NET Core IFormFile
 * uploads.
 */
using Microsoft.AspNetCore.Http;

namespace PelraRio.Common.Helpers
{
    /// <summary>
    /// One e-mail for EmailHelper.SendEmailAsync: recipients, subject, body and attachments.
    /// </summary>
    public class EmailMessage
    {
        public List<EmailAddress> SendTo { get; set; }
        public List<EmailAddress>? CC { get; set; }
        public List<EmailAddress>? BCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHTML { get; set; }
        public List<IFormFile>? Attachments { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; set; }
        public string Name { get; set; }
    }
}
