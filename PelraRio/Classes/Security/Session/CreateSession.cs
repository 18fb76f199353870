/*
 * Carries the account id and the session and account types that CreateNewSessionAsync copies onto
 * a new session row.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Security.Cryptography;

namespace PelraRio.Classes.Security.Session
{
    public class CreateSession
    {
        public int AccountId { get; set; }
        public AccountType SessionAccountType { get; set; }
        public SessionType SessionType { get; set; }
    }
}
