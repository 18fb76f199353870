#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// A company's account with an outside system, with what is needed to sign in to it.
    /// </summary>
    public partial class IW8ExternalApplication
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Set by the database on insert.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public int IW8CompanyID { get; set; }
        public ExternalApplication ApplicationID { get; set; }
        public string InstanceName { get; set; }
        public string InstanceURI { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string APIToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
