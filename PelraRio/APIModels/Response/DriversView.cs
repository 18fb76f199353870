/*
 * Builds a response view of a driver and the locations linked to it. Each link becomes a slim
 * entry holding the location id and, when the location row is loaded, its name. Text fields are
 * trimmed, and the password is replaced by a fixed mask instead of the stored value.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Response
{
    public class DriversLocationSlim
    {
        public DriversLocationSlim() { }

        public DriversLocationSlim(IW8DriverLocations driverLoc)
        {
            if (driverLoc == null) { return; }

            // Id comes from the link's LocationId, not from the link row's own identity. Name is
            // null when the Location row is not loaded.
            Id = driverLoc.LocationId;
            Name = driverLoc.Location?.Name;
        }

        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DriversView
    {
        public DriversView() { }

        public DriversView(IW8Drivers driver)
        {
            if (driver == null) { return; }

            Id = driver.Id;
            RecordCreated = driver.RecordCreated;
            RecordEdited = driver.RecordEdited;
            RecordDeleted = driver.RecordDeleted;
            // RefNo and RegNo are null-guarded before trimming. Name and Email are trimmed without
            // a guard, so a driver whose Name or Email is null makes this constructor throw
            // NullReferenceException.
            RefNo = driver.RefNo?.Trim();
            RegNo = driver.RegNo?.Trim();
            Name = driver.Name.Trim();
            Email = driver.Email.Trim();
            Password = "****";

            // Locations stays null when the driver's collection is null and becomes an empty list
            // when the collection is empty, so callers see these two cases differently.
            if (driver.Locations != null)
            {
                Locations = new List<DriversLocationSlim>();

                foreach (var c in driver.Locations)
                {
                    Locations.Add(new DriversLocationSlim(c));
                }
            }
        }

        public int? Id { get; set; }
        public DateTime? RecordEdited { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool? RecordDeleted { get; set; }
        public string RefNo { get; set; }
        public string RegNo { get; set; }

        /// <summary>
        /// By default, Required also rejects an empty or whitespace-only string, not just null.
        /// </summary>
        [Required]
        public string Name { get; set; }
        [Required]
        public string Email { get; set; }
        public string Password { get; set; }

        public ICollection<DriversLocationSlim> Locations { get; set; }
    }
}
