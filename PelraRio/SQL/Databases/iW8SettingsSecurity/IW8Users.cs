#nullable disable

using PelraRio.SQL.Attributes;
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Users
    {
        [DisablePatch]
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// TelretiaEncrypter output; older rows may still hold plain text.
        /// </summary>
        [DisablePatch]
        public string Password { get; set; }
        [DisablePatch]
        public byte[] API_Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Not a key to IW8Companies: the placeholder values 9999 and 99999 are stored here too.
        /// </summary>
        [DisablePatch]
        public int CompanyId { get; set; }
        public string Guid { get; set; }
        /// <summary>
        /// JSON of the user's AccountRole; null means the default administrator role.
        /// </summary>
        [DisablePatch]
        public string IW8Permissions { get; set; }
        public DateTime? LastSessionCreated_UTC { get; set; }
        public bool MobileDeliveryEnabled { get; set; }

        public ICollection<IW8UserSettings> UserSettings { get; set; }
        public ICollection<IW8UserLocations> Locations { get; set; }
        public ICollection<IW8UserCompanies> Companies { get; set; }
        public ICollection<IW8UserPermissions> Permissions { get; set; }
    }
}
