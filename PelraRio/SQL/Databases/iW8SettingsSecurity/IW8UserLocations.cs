#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8UserLocations
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public int UserId { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IW8Users User { get; set; }
        public int LocationId { get; set; }
        public IW8Locations Location { get; set; }
        /// <summary>
        /// JSON of the user's AccountRole at this location; null means the default role.
        /// </summary>
        public string AccountPermissions { get; set; }
    }
}
