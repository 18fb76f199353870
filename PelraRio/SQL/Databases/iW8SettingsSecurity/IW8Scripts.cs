#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Scripts
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public string ScriptKey { get; set; }
        public string Script { get; set; }
        /// <summary>
        /// The company, location and user a script belongs to; all null for a shared script.
        /// </summary>
        public int? iW8CompanyID { get; set; }
        public int? iW8LocationID { get; set; }
        public int? iW8UserID { get; set; }
    }
}
