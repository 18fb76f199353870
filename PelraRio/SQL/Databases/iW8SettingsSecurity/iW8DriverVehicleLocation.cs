#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// A weighing system vehicle (W8_VehicleID) a driver may use at a location.
    /// </summary>
    public partial class iW8DriverVehicleLocation
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int ixdeRo_DriverID { get; set; }
        public int ixdeRo_LocationID { get; set; }
        public IW8Locations Location { get; set; }
        public int W8_VehicleID { get; set; }
    }
}
