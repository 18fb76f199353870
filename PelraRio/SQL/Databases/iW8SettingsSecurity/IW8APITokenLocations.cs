/*
 * Links an API token to one location it may act at, with the token's role there as JSON; the
 * context keys each row on the token and location pair.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8APITokenLocations
    {
        public IW8APITokenLocations()
        {
        }

        public IW8APITokenLocations(int iw8LocationId, string accountPermissionsJson)
        {
            IW8LocationID = iw8LocationId;
            AccountPermissions = accountPermissionsJson;
        }

        public Guid Token { get; set; }
        /// <summary>
        /// Ignored in JSON because the token holds this row in its Locations list, so following
        /// both links would cycle.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IW8APIToken TokenDetails { get; set; }
        public int IW8LocationID { get; set; }
        public IW8Locations Location { get; set; }
        /// <summary>
        /// JSON of the token's AccountRole at this location.
        /// </summary>
        public string AccountPermissions { get; set; }
    }
}
