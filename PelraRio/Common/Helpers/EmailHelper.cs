/*
 * Builds and sends mail through SendGrid, with the sender address taken from a per-instance Config
 * and the API key and host from static properties shared by every instance. An instance must have
 * a Config before SendEmailAsync runs; the parameterless constructor supplies a built-in default,
 * and SetDisplayName recreates that default if Config is null. A MimeKit body builder turns the
 * same message shape into a MIME entity, copying attachments into memory.
 */
using MimeKit;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace PelraRio.Common.Helpers
{
    public class EmailHelper
    {
        #region PROPERTIES

        public EmailServerConfig? Config { get; set; }

        /// <summary>The SendGrid API key and host (SendGrid's own when null), set from the settings at startup.</summary>
        public static string SendGridApiKey { get; set; }
        public static string? SendGridHost { get; set; }

        #endregion

        #region CONSTRUCTORS

        public EmailHelper()
        {
            SetDefaultConfig();
        }

        public EmailHelper(EmailServerConfig config)
        {
            Config = config;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Only the sender name changes; the address stays as configured.
        /// </summary>
        public void SetDisplayName(string name)
        {
            if (Config == null)
                SetDefaultConfig();
            Config!.SendFrom.Name = name;
        }
        public async Task<Response> SendEmailAsync(EmailMessage msg)
        {
            // A new client is created for each send from the current static key and host.
            var client = new SendGridClient(SendGridApiKey, SendGridHost);

            var email = new SendGridMessage()
            {
                From = new SendGrid.Helpers.Mail.EmailAddress(Config!.SendFrom.Address, Config!.SendFrom.Name),
                Subject = msg.Subject
            };

            if (msg.IsHTML)
            {
                email.HtmlContent = msg.Body;
            }
            else
            {
                email.PlainTextContent = msg.Body;
            }

            // The null-conditional makes Count null for a missing list, and null > 0 is false, so
            // a null list skips the loop just like an empty one.
            if (msg.Attachments?.Count > 0)
            {
                foreach (var attachment in msg.Attachments)
                {
                    await email.AddAttachmentAsync(attachment.FileName, attachment.OpenReadStream(), attachment.ContentType);
                }
            }

            // Unlike the optional lists, SendTo is enumerated without a null check, so it must be
            // set.
            foreach (var rcpt in msg.SendTo)
            {
                email.AddTo(rcpt.Address, rcpt.Name);
            }

            if (msg.CC?.Count > 0)
            {
                foreach (var cc in msg.CC)
                {
                    email.AddCc(cc.Address, cc.Name);
                }
            }

            if (msg.BCC?.Count > 0)
            {
                foreach (var bcc in msg.BCC)
                {
                    email.AddBcc(bcc.Address, bcc.Name);
                }
            }

            // The SendGrid Response is returned as it is; its status is not checked here.
            return await client.SendEmailAsync(email);
        }

        private void SetDefaultConfig()
        {
            Config = new EmailServerConfig()
            {
                SendFrom = new EmailAddress("mailer@company.example", "Telretia ixdeRo"),

                OutboundServer = "smtp.gmail.com",
                OutboundPort = 465,
                UseSSL = true,
                Username = "mailer@company.example",
                Password = "YOUR_SMTP_PASSWORD"
            };
        }

        private MimeEntity BuildEmailBody(EmailMessage msg)
        {
            var bodyBuilder = new BodyBuilder();

            if (!CollectionHelper.IsNullOrEmpty(msg.Attachments))
            {
                byte[] fileBytes;
                foreach (var attachment in msg.Attachments!)
                {
                    // Zero-length attachments are skipped rather than added as empty parts.
                    if (attachment.Length > 0)
                    {
                        using (var ms = new MemoryStream())
                        {
                            attachment.CopyTo(ms);
                            // The whole file is buffered in memory because the attachment overload
                            // used below takes a byte array.
                            fileBytes = ms.ToArray();
                        }

                        bodyBuilder.Attachments.Add(attachment.FileName, fileBytes, ContentType.Parse(attachment.ContentType));
                    }
                }
            }

            if (msg.IsHTML)
            {
                bodyBuilder.HtmlBody = msg.Body;
            }
            else
            {
                bodyBuilder.TextBody = msg.Body;
            }

            return bodyBuilder.ToMessageBody();
        }

        #endregion
    }
}
