/*
 * Copies a client contact entity into a response. The contact's post code is nested as a
 * PostCodeView when that entity is loaded. A null contact produces an empty view instead of an
 * exception.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ClientContactView
    {
        public ClientContactView() { }

        /// <summary>
        /// Null gives Id 0, ClientId 0, EnableIW8Access false and null for the reference
        /// properties.
        /// </summary>
        public ClientContactView(ClientContacts? c)
        {
            if (c == null)
                return;
            this.Id = c.Id;
            // This view carries no RecordVersion, unlike most other views here.
            this.RecordCreated = c.RecordCreated;
            this.RecordEdited = c.RecordEdited;
            this.RecordDeleted = c.RecordDeleted;
            this.Name = c.Name;
            this.Surname = c.Surname;
            this.ClientId = c.ClientId;
            this.Tel1 = c.Tel1;
            this.Tel2 = c.Tel2;
            this.TelSms = c.TelSms;
            this.Fax1 = c.Fax1;
            this.Fax2 = c.Fax2;
            this.Email = c.Email;
            this.NoReceipts = c.NoReceipts;
            this.Remarks = c.Remarks;
            this.ReportName = c.ReportName;
            this.AutoRunReport = c.AutoRunReport;
            this.AutoRunTime = c.AutoRunTime;
            this.Address1 = c.Address1;
            this.Address2 = c.Address2;
            this.PostCodeId = c.PostCodeId;
            this.PostOffice = c.PostOffice;
            this.State = c.State;
            this.EnableIW8Access = c.EnableIW8Access;
            // When PostCode is not loaded, the nested view stays null even though PostCodeId may
            // still hold a value.
            if (c.PostCode != null)
                this.PostCode = new PostCodeView(c.PostCode);
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// Name is declared non-nullable but is null on an empty view, so callers reading it should
        /// allow for that.
        /// </summary>
        public string Name { get; set; }
        public string? Surname { get; set; }
        public int ClientId { get; set; }
        public string? Tel1 { get; set; }
        public string? Tel2 { get; set; }
        public string? TelSms { get; set; }
        public string? Fax1 { get; set; }
        public string? Fax2 { get; set; }
        public string? Email { get; set; }
        public bool? NoReceipts { get; set; }
        public string? Remarks { get; set; }
        public string? ReportName { get; set; }
        public bool? AutoRunReport { get; set; }
        /// <summary>
        /// AutoRunTime stays a string as stored; it is not parsed into a time.
        /// </summary>
        public string? AutoRunTime { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public int? PostCodeId { get; set; }
        public string? PostOffice { get; set; }
        public string? State { get; set; }
        /// <summary>
        /// EnableIW8Access is a plain bool, so an empty view reports false rather than null.
        /// </summary>
        public bool EnableIW8Access { get; set; }
        public PostCodeView? PostCode { get; set; }

    }

}
