/*
 * Plain data shape for an account record: identity, audit times, account type, contact details,
 * optional user settings, a role name and an optional location id.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;

namespace PelraRio.Security.Models
{
    public class AccountTemplate
    {
        public int Id { get; set; }
        public DateTime? RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public int? RefNo { get; set; }
        public AccountType AccountType { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public IW8UserSettings? UserSettings { get; set; }
        public string RegNo { get; set; }
        public string IW8AccountRole { get; set; }
        public int? IXDERO_LocationID { get; set; }
    }
}
