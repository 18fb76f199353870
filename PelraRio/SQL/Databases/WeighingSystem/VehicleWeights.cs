/*
 * Holds one tare weight record for a vehicle, with an optional vehicle type, maximum weight,
 * volume and use count, the date the tare was taken, and the orders that use it.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class VehicleWeights
    {
        public VehicleWeights()
        {
            Orders = new HashSet<Orders>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// VehicleId is required, unlike VehicleTypeId, so every record carries a vehicle id.
        /// </summary>
        public int VehicleId { get; set; }
        public int? VehicleTypeId { get; set; }
        public decimal TareWeight { get; set; }
        public decimal? MaxWeight { get; set; }
        public bool? Flag1 { get; set; }
        public string Remarks { get; set; }
        public int? UseCount { get; set; }
        public DateTime TareDate { get; set; }
        public decimal? Volume { get; set; }
        /// <summary>
        /// UserId has no navigation property here, unlike the user links in StorageHistory.
        /// </summary>
        public int? UserId { get; set; }

        public Vehicles Vehicle { get; set; }
        public VehicleTypes VehicleType { get; set; }
        public ICollection<Orders> Orders { get; set; }
    }
}
