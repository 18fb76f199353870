/*
 * Links a user to a company, mapped to ixdeRo_UserCompanies. The user's Companies list is the
 * other end of the link, while the company keeps no list of these rows.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8UserCompanies
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int UserId { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IW8Users User { get; set; }
        public int CompanyId { get; set; }
        public IW8Companies Company { get; set; }
    }
}
