/*
 * Driver account row mapped to ixdeRo_Drivers, with three navigation lists: driver locations,
 * vehicle locations and external keys. None of the lists is created here, so each stays null until
 * EF loads it or code sets it.
 */
#nullable disable

using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Drivers
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public string RefNo { get; set; }
        public string RegNo { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Stored and compared as plain text.
        /// </summary>
        public string Password { get; set; }

        public ICollection<IW8DriverLocations> Locations { get; set; }
        /// <summary>
        /// Filled through iW8DriverVehicleLocation.ixdeRo_DriverID; those rows have no navigation
        /// back to the driver.
        /// </summary>
        public ICollection<iW8DriverVehicleLocation> VehicleLocations { get; set; }
        public ICollection<IW8DriverExternalKey> ExternalApplicationKeys { get; set; }
    }
}
