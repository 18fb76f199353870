/*
 * Request body naming a location and the role permissions to set for it; both fields are nullable.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Security.Models
{
    public class UpdateLocationPermissionsRequest
    {
        public int? IW8LocationID { get; set; }
        public AccountRole? AccountPermissions { get; set; }
    }
}
