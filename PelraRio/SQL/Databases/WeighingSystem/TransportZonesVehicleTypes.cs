/*
 * Pairs a transport zone with a vehicle type and gives that pair a unit price.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class TransportZonesVehicleTypes
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? VehicleTypeId { get; set; }
        public int? TransportZoneId { get; set; }
        /// <summary>
        /// UnitPrice is non-nullable, so a new instance starts at 0 until it is set.
        /// </summary>
        public decimal UnitPrice { get; set; }

        public TransportZones TransportZone { get; set; }
        public VehicleTypes VehicleType { get; set; }
    }
}
