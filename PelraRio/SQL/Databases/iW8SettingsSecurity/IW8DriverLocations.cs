#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8DriverLocations
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int DriverId { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IW8Drivers Driver { get; set; }
        public int LocationId { get; set; }
        public IW8Locations Location { get; set; }
        /// <summary>
        /// The database holds no key on this column.
        /// </summary>
        public int CompanyId { get; set; }
        public IW8Companies Company { get; set; }
        /// <summary>
        /// JSON of the driver's AccountRole at this location; null means the default role.
        /// </summary>
        public string AccountPermissions { get; set; }
    }
}
