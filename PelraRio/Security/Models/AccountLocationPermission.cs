/*
 * Pairs a location id with the role that sets an account's permissions there, plus a role template
 * name.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Security.Models
{
    public class AccountLocationPermission
    {
        public int IW8LocationId { get; set; }
        public string RoleTemplate { get; set; }
        public AccountRole Role { get; set; }
    }
}
