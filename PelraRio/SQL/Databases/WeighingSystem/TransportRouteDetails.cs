/*
 * Holds one detail line of a transport route: the client, the product, the ordered amount and an
 * optional external order, placed by RouteOrder and RouteOrderLine.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class TransportRouteDetails
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? TransportRouteId { get; set; }
        public int? ClientId { get; set; }
        /// <summary>
        /// RouteOrder and RouteOrderLine are nullable ints, so sorting by them must handle rows
        /// where either one is unset.
        /// </summary>
        public int? RouteOrder { get; set; }
        public int? RouteOrderLine { get; set; }
        /// <summary>
        /// Ordered is a non-nullable decimal, so it defaults to 0 rather than null.
        /// </summary>
        public decimal Ordered { get; set; }
        public int? ProductId { get; set; }
        public int? ExternalOrderId { get; set; }

        public Clients Client { get; set; }
        public ExternalOrders ExternalOrder { get; set; }
        public Products Product { get; set; }
        public TransportRoutes TransportRoute { get; set; }
    }
}
