/*
 * Holds one flat order record. Supplier, client, haulier, project, vehicle and product details are
 * kept as plain columns, next to nullable ids and navigation references to Clients, Projects,
 * Vehicles and Products. Every property is a plain auto-property with no logic, so setting a name
 * or ref-no column never fills the matching id or reference, and the reverse. The constructor is
 * the only code that runs, and it readies the two collections so callers can add to them at once.
 */
using System;
using System.Collections.Generic;
using PelraRio.SQL.Attributes;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class ExternalOrders
    {
        /// <summary>
        /// Both collections start as empty HashSets, so a new instance never returns null from them
        /// and Add works straight away.
        /// </summary>
        public ExternalOrders()
        {
            this.ProjectsTransportProducts = new HashSet<ProjectsTransportProducts>();
            this.TransportRouteDetails = new HashSet<TransportRouteDetails>();
        }

        /// <summary>
        /// Id, RecordVersion and RecordCreated carry DisablePatch, while RecordEdited,
        /// RecordDeleted and the other columns do not, so code that reads the attribute sees these
        /// three apart.
        /// </summary>
        [DisablePatch]
        public int Id { get; set; }

        [DisablePatch]
        public byte[] RecordVersion { get; set; }
        /// <summary>
        /// Nullable, so null, false and true are three separate states; RecordDeleted == true is
        /// false for null, so deleted-row filters must decide how null counts.
        /// </summary>
        public Nullable<bool> RecordDeleted { get; set; }
        public System.DateTime RecordEdited { get; set; }
        [DisablePatch]
        public System.DateTime RecordCreated { get; set; }
        public string RecordType { get; set; }
        public string RecordNumber { get; set; }
        public string RecordInfo { get; set; }
        public string GroupOrderNo { get; set; }
        public string GroupOrderComments { get; set; }
        public string OrderNo { get; set; }
        public string OrderComments { get; set; }
        public string OrderLineNo { get; set; }
        public string LineComments { get; set; }
        /// <summary>
        /// Each party block (supplier, supplier project, client, client project, haulier) pairs a
        /// nullable int ref no with name, address, post and phone strings, all separate from
        /// SupplierId, ClientId and the other ids further down.
        /// </summary>
        public Nullable<int> SupplierRefNo { get; set; }
        public string SupplierName { get; set; }
        public string SupplierAddress1 { get; set; }
        public string SupplierAddress2 { get; set; }
        public string SupplierPostNo { get; set; }
        public string SupplierPostOffice { get; set; }
        public string SupplierPhone { get; set; }
        public string SupplierFax { get; set; }
        public Nullable<int> SupplierProjectRefNo { get; set; }
        public string SupplierProjectName { get; set; }
        public string SupplierProjectAddress1 { get; set; }
        public string SupplierProjectAddress2 { get; set; }
        public string SupplierProjectPostNo { get; set; }
        public string SupplierProjectPostOffice { get; set; }
        public string SupplierProjectPhone { get; set; }
        public string SupplierProjectFax { get; set; }
        public Nullable<int> ClientRefNo { get; set; }
        public string ClientName { get; set; }
        public string ClientAddress1 { get; set; }
        public string ClientAddress2 { get; set; }
        public string ClientPostNo { get; set; }
        public string ClientPostOffice { get; set; }
        public string ClientPhone { get; set; }
        public string ClientFax { get; set; }
        public string ClientEmail { get; set; }
        public Nullable<int> ClientProjectRefNo { get; set; }
        public string ClientProjectName { get; set; }
        public string ClientProjectAddress1 { get; set; }
        public string ClientProjectAddress2 { get; set; }
        public string ClientProjectPostNo { get; set; }
        public string ClientProjectPostOffice { get; set; }
        public string ClientProjectPhone { get; set; }
        public string ClientProjectFax { get; set; }
        public string ClientProjectEmail { get; set; }
        public string ClientProjectType { get; set; }
        public Nullable<int> HaulierRefNo { get; set; }
        public string HaulierName { get; set; }
        public string HaulierAddress1 { get; set; }
        public string HaulierAddress2 { get; set; }
        public string HaulierPostNo { get; set; }
        public string HaulierPostOffice { get; set; }
        public string HaulierPhone { get; set; }
        public string HaulierFax { get; set; }
        public Nullable<System.DateTime> DeliveryDate { get; set; }
        public Nullable<int> ProductRefNo { get; set; }
        public string ProductName { get; set; }
        public Nullable<decimal> OrderedQuantity { get; set; }
        public Nullable<int> VehicleRefNo { get; set; }
        public string VehicleRegNo { get; set; }
        public string DriverName { get; set; }
        public string TrailerNo { get; set; }
        public string ChamberNo { get; set; }
        /// <summary>
        /// Both weights and both times are nullable and independent, and no net weight is computed
        /// here; with lifted decimal? arithmetic 12000 minus null gives null, so callers must
        /// handle missing readings.
        /// </summary>
        public Nullable<decimal> WeightIn { get; set; }
        public Nullable<decimal> WeightOut { get; set; }
        public Nullable<System.DateTime> TimeIn { get; set; }
        public Nullable<System.DateTime> TimOut { get; set; }
        public string RecordStatus { get; set; }
        public string Transport { get; set; }
        public Nullable<int> CardNo { get; set; }
        public ExternalOrderStatus Processed { get; set; }
        public Nullable<int> VehicleId { get; set; }
        public Nullable<int> ClientId { get; set; }
        public Nullable<int> ProjectId { get; set; }
        public Nullable<int> SupplierId { get; set; }
        public Nullable<int> SupplierProjectId { get; set; }
        public Nullable<int> HaulierId { get; set; }
        public Nullable<int> ProductId { get; set; }
        public Nullable<bool> AllowMultipleUse { get; set; }
        public Nullable<int> ReturnVehicleId { get; set; }
        public string ReturnVehicleRegNo { get; set; }
        public Nullable<System.DateTime> ReturnDate { get; set; }
        public string ExternalData { get; set; }
        public int? CompanyID { get; set; }
        public decimal? ProductUnitPrice { get; set; }

        /// <summary>
        /// Client, Haulier and Supplier are all Clients, Project and SupplierProject are Projects,
        /// and Vehicle and ReturnVehicle are Vehicles, so one entity can fill several roles, told
        /// apart only by property name and the id of the same name.
        /// </summary>
        public Clients Client { get; set; }
        public Clients Haulier { get; set; }
        public Products Product { get; set; }
        public Projects Project { get; set; }
        public Vehicles ReturnVehicle { get; set; }
        public Clients Supplier { get; set; }
        public Projects SupplierProject { get; set; }
        public Vehicles Vehicle { get; set; }
        public ICollection<ProjectsTransportProducts> ProjectsTransportProducts { get; set; }
        public ICollection<TransportRouteDetails> TransportRouteDetails { get; set; }
    }
}
