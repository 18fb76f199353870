/*
 * Holds one transport route, with its company, an optional vehicle, a route date and an Rgb value,
 * plus the orders and detail lines that refer to it.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class TransportRoutes
    {
        /// <summary>
        /// Starts Orders and TransportRouteDetails as empty sets, so lines can be added to a new
        /// route at once.
        /// </summary>
        public TransportRoutes()
        {
            Orders = new HashSet<Orders>();
            TransportRouteDetails = new HashSet<TransportRouteDetails>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public int? Rgb { get; set; }
        public string Remarks { get; set; }
        public int? VehicleId { get; set; }
        /// <summary>
        /// VehicleRegNo is kept as text next to VehicleId, so a route can carry a registration
        /// number whether or not VehicleId is set.
        /// </summary>
        public string VehicleRegNo { get; set; }
        public DateTime? RouteDate { get; set; }

        public Companies Company { get; set; }
        public Vehicles Vehicle { get; set; }
        public ICollection<Orders> Orders { get; set; }
        public ICollection<TransportRouteDetails> TransportRouteDetails { get; set; }
    }
}
