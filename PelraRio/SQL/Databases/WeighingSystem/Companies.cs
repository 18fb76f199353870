/*
 * Holds one company row together with the collections of rows that belong to it: settings, cards,
 * client groups, clients, credit limits, departments, price lists, product groups, types and
 * products, storages, transport routes and zones, vehicle groups and vehicles. The constructor
 * creates each of those collections as an empty HashSet, so related rows can be added to a new
 * instance without a null check. Besides the common record columns, the class stores a reference
 * number, name, location, description and three nullable IW8 values.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Companies
    {
        /// <summary>
        /// Creates all fifteen collection properties declared below, so every one of them starts
        /// empty and non-null.
        /// </summary>
        public Companies()
        {
            AppSettings = new HashSet<AppSettings>();
            Cards = new HashSet<Cards>();
            ClientGroups = new HashSet<ClientGroups>();
            Clients = new HashSet<Clients>();
            CreditLimits = new HashSet<CreditLimits>();
            Departments = new HashSet<Departments>();
            PriceLists = new HashSet<PriceLists>();
            ProductGroups = new HashSet<ProductGroups>();
            ProductTypes = new HashSet<ProductTypes>();
            Products = new HashSet<Products>();
            Storages = new HashSet<Storages>();
            TransportRoutes = new HashSet<TransportRoutes>();
            TransportZones = new HashSet<TransportZones>();
            VehicleGroups = new HashSet<VehicleGroups>();
            Vehicles = new HashSet<Vehicles>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        /// <summary>
        /// RecordCreated and RecordEdited are non-nullable, so a new instance holds
        /// DateTime.MinValue in both until they are set.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        /// <summary>
        /// Nullable, so a company row can be marked true, false or neither.
        /// </summary>
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The IXDERO values are all nullable. When they are null, no IXDERO company, location or sync
        /// interval is stored for this company.
        /// </summary>
        public int? IW8CompanyId { get; set; }
        public int? IW8LocationId { get; set; }
        /// <summary>
        /// Nullable int with no unit stated in this class; a null value means no interval is
        /// stored.
        /// </summary>
        public int? IW8SyncInterval { get; set; }

        public ICollection<AppSettings> AppSettings { get; set; }
        public ICollection<Cards> Cards { get; set; }
        public ICollection<ClientGroups> ClientGroups { get; set; }
        public ICollection<Clients> Clients { get; set; }
        public ICollection<CreditLimits> CreditLimits { get; set; }
        public ICollection<Departments> Departments { get; set; }
        public ICollection<PriceLists> PriceLists { get; set; }
        public ICollection<ProductGroups> ProductGroups { get; set; }
        public ICollection<ProductTypes> ProductTypes { get; set; }
        public ICollection<Products> Products { get; set; }
        public ICollection<Storages> Storages { get; set; }
        public ICollection<TransportRoutes> TransportRoutes { get; set; }
        public ICollection<TransportZones> TransportZones { get; set; }
        public ICollection<VehicleGroups> VehicleGroups { get; set; }
        public ICollection<Vehicles> Vehicles { get; set; }
    }
}
