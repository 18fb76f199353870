#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Session
    {
        public Guid Id { get; set; }
        public DateTime Issued { get; set; }
        public DateTime LastContact { get; set; }
        public DateTime Expires { get; set; }
        public SessionType SessionType { get; set; }
        public AccountType SessionAccountType { get; set; }
        /// <summary>
        /// A user id or a driver id, depending on SessionAccountType.
        /// </summary>
        public int? SessionAccountId { get; set; }
    }
}
