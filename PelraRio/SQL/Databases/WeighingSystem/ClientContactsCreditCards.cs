/*
 * Entity class for one stored card record of a client contact that keeps a card type code, a
 * provider token, the last four digits and the expiry month and year as strings, linked to its
 * contact.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class ClientContactsCreditCards
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        /// <summary>
        /// RecordEdited is nullable here, unlike in the other entity classes shown.
        /// </summary>
        public DateTime? RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? ClientContactId { get; set; }
        public int? AuthorizeId { get; set; }
        public int? ContactAuthorizeId { get; set; }
        public int? TypeOfCard { get; set; }
        public string FullsteamToken { get; set; }
        public string LastFourDigits { get; set; }
        public string ExpirationMonth { get; set; }
        public string ExpirationYear { get; set; }
        public int? ProjectId { get; set; }

        public ClientContacts ClientContact { get; set; }
    }
}
