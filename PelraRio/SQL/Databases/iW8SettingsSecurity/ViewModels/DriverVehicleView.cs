/*
 * Copies the columns a driver's vehicle list needs from a yard Vehicles row into a plain view,
 * read from the location's weighing database.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// A yard vehicle a driver is linked to, as read from the location's weighing database.
    /// </summary>
    public class DriverVehicleView
    {
        public DriverVehicleView() { }

        /// <summary>
        /// Values are copied at construction, so later edits to the entity do not show here; a null
        /// vehicle throws on the first read.
        /// </summary>
        public DriverVehicleView(Vehicles vehicle)
        {
            Id = vehicle.Id;
            RecordDeleted = vehicle.RecordDeleted;
            RefNo = vehicle.RefNo;
            RegNo = vehicle.RegNo;
            Name = vehicle.Name;
            CompanyId = vehicle.CompanyId;
            IsTrailer = vehicle.IsTrailer;
        }

        public int Id { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string RegNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public bool? IsTrailer { get; set; }
    }
}
