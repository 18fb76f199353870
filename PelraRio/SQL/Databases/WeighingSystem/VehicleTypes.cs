/*
 * Holds one vehicle type with its reference number, name and remarks, plus the project prices,
 * zone prices and vehicle weights that refer to it.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class VehicleTypes
    {
        /// <summary>
        /// All three collections start empty, so a new type can take prices and weights without a
        /// null check.
        /// </summary>
        public VehicleTypes()
        {
            ProjectsVehicleTypes = new HashSet<ProjectsVehicleTypes>();
            TransportZonesVehicleTypes = new HashSet<TransportZonesVehicleTypes>();
            VehicleWeights = new HashSet<VehicleWeights>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// RefNo is a non-nullable int, so it stays 0 until it is assigned.
        /// </summary>
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Remarks { get; set; }

        public ICollection<ProjectsVehicleTypes> ProjectsVehicleTypes { get; set; }
        public ICollection<TransportZonesVehicleTypes> TransportZonesVehicleTypes { get; set; }
        public ICollection<VehicleWeights> VehicleWeights { get; set; }
    }
}
