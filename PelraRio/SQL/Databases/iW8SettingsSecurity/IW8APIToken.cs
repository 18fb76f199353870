#nullable disable

using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8APIToken
    {
        public Guid Token { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public string Name { get; set; }
        public bool IsSuspended { get; set; }
        /// <summary>
        /// Null means the token does not expire.
        /// </summary>
        public DateTime? Expires { get; set; }
        public int IW8CompanyID { get; set; }
        public IW8Companies Company { get; set; }
        /// <summary>
        /// Id of the user who created the token.
        /// </summary>
        public int CreatedByID { get; set; }
        public DateTime LastContact { get; set; }

        public ICollection<IW8APITokenLocations> Locations { get; set; }
    }
}
