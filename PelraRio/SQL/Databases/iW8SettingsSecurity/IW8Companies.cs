#nullable disable

using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Companies
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public string Name { get; set; }
        public bool APIAccess { get; set; }
        public string LogoImage { get; set; }

        /// <summary>
        /// Left null until loaded or set. Ignored in JSON because each location points back at
        /// its company.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICollection<IW8Locations> Locations { get; set; }
    }
}
