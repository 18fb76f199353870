#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// A key that identifies a driver in an external application.
    /// </summary>
    public partial class IW8DriverExternalKey
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Set by the database on insert.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public Guid ExternalApplicationID { get; set; }
        public IW8ExternalApplication ExternalApplication { get; set; }
        public int IW8DriverID { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public DateTime? ExpireDateTime { get; set; }
    }
}
