/*
 * Holds one transport zone for a company, with an optional department, unit price and fixed price
 * flag. It also holds the orders, project links and vehicle type prices that refer to the zone.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class TransportZones
    {
        /// <summary>
        /// All three collections start as empty sets, so a new zone can take related rows without a
        /// null check.
        /// </summary>
        public TransportZones()
        {
            Orders = new HashSet<Orders>();
            ProjectsTransportZones = new HashSet<ProjectsTransportZones>();
            TransportZonesVehicleTypes = new HashSet<TransportZonesVehicleTypes>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// The zone's UnitPrice is nullable, while each TransportZonesVehicleTypes row carries its
        /// own non-nullable UnitPrice.
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public string Remarks { get; set; }
        public int? DepartmentId { get; set; }
        public bool? FixedPrice { get; set; }

        public Companies Company { get; set; }
        public Departments Department { get; set; }
        public ICollection<Orders> Orders { get; set; }
        public ICollection<ProjectsTransportZones> ProjectsTransportZones { get; set; }
        public ICollection<TransportZonesVehicleTypes> TransportZonesVehicleTypes { get; set; }
    }
}
