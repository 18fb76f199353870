/*
 * Holds what GetSessionAsync resolves for a request token, read from the cache or built from a
 * session row or an API token row.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Classes.Security.Session
{
    public class SessionDetails
    {
        public RequestToken TokenDetails { get; set; }
        public AccountType SessionAccountType { get; set; }
        public SessionType SessionType { get; set; }
        public int? AccountId { get; set; }
        public DateTime Issued { get; set; }
        /// <summary>
        /// For an API token with no expiry set, GetSessionAsync fills this with DateTime.MaxValue.
        /// </summary>
        public DateTime Expires { get; set; }
    }
}
