/*
 * Entity class for a client's contact person with phones, faxes, email, address, report scheduling
 * fields and a list of stored card records; two unmapped properties act as aliases for existing
 * columns.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class ClientContacts
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public int ClientId { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string TelSms { get; set; }
        public string Fax1 { get; set; }
        public string Fax2 { get; set; }
        public string Email { get; set; }
        public bool Flag1 { get; set; }
        public string Remarks { get; set; }
        public string ReportName { get; set; }
        public bool? AutoRunReport { get; set; }
        public string AutoRunTime { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public int? PostCodeId { get; set; }
        public string PostOffice { get; set; }
        public string State { get; set; }
        public bool EnableIW8Access { get; set; }

        /// <summary>
        /// Password has no column of its own: reads and writes go straight to Fax2, so setting
        /// either one changes the other.
        /// </summary>
        [NotMapped]
        public string Password { get { return Fax2; } set { Fax2 = value; } }

        /// <summary>
        /// NoReceipts likewise aliases Flag1; NotMapped stops EF from adding a second column for
        /// either alias.
        /// </summary>
        [NotMapped]
        public bool NoReceipts { get { return Flag1; } set { Flag1 = value; } }

        /// <summary>
        /// CreditCards is not initialised, so it stays null until it is loaded or assigned.
        /// </summary>
        public List<ClientContactsCreditCards> CreditCards { get; set; }

        public Clients Client { get; set; }
        public PostCodes PostCode { get; set; }
    }
}
