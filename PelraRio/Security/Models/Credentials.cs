/*
 * Login credentials; the driver variant adds a flag saying whether the response should be an
 * array.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Security.Models
{
    public class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class DriverCredentials : Credentials
    {
        public bool ResponseAsArray { get; set; }
    }
}
