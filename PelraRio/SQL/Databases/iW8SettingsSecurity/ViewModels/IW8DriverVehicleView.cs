namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// A driver's link to a yard vehicle: the vehicle and the location whose database holds it.
    /// </summary>
    public class IW8DriverVehicleView
    {
        public int VehicleId { get; set; }
        public int? LocationId { get; set; }
        public DriverVehicleView Vehicle { get; set; }
        public IW8LocationView Location { get; set; }
    }
}
