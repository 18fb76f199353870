/*
 * Result of an authentication: the account type, the account as an untyped object, and its
 * locations.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Collections.Generic;

namespace PelraRio.Security.Models
{
    public class AuthedAccount
    {
        public AccountType AccountType { get; set; }
        public object Account { get; set; }
        public ICollection<IW8Locations> Locations { get; set; }
    }
}
