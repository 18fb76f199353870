/*
 * Holds one vehicle group for a company, with a transport flag, an Rgb value, an optional
 * administrative percent and the vehicles in the group.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class VehicleGroups
    {
        /// <summary>
        /// Vehicles starts as an empty set, so members can be added right away.
        /// </summary>
        public VehicleGroups()
        {
            Vehicles = new HashSet<Vehicles>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public bool? Flag1 { get; set; }
        public bool? Transport { get; set; }
        public int? Rgb { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// This is a nullable decimal, and no range is enforced on it here.
        /// </summary>
        public decimal? AdministrativePercent { get; set; }

        public Companies Company { get; set; }
        public ICollection<Vehicles> Vehicles { get; set; }
    }
}
