/*
 * Holds one vehicle: registration and description fields, a required company and vehicle group, an
 * optional owner client, validity dates and times, a painted tare value and a weekday retare
 * schedule. The constructor starts all nine collections as empty sets. They cover the cards,
 * department restrictions, external orders, order lines, orders, transport routes and tare weights
 * that point to the vehicle.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Vehicles
    {
        public Vehicles()
        {
            Cards = new HashSet<Cards>();
            DepartmentVehicleRestrictions = new HashSet<DepartmentVehicleRestrictions>();
            // External orders and orders each appear twice, as separate sets for separate
            // relations: return vehicle versus vehicle, and trailer versus vehicle.
            ExternalOrdersReturnVehicle = new HashSet<ExternalOrders>();
            ExternalOrdersVehicle = new HashSet<ExternalOrders>();
            OrderLines = new HashSet<OrderLines>();
            OrdersTrailer = new HashSet<Orders>();
            OrdersVehicle = new HashSet<Orders>();
            TransportRoutes = new HashSet<TransportRoutes>();
            VehicleWeights = new HashSet<VehicleWeights>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string RegNo { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int CompanyId { get; set; }
        public int VehicleGroupId { get; set; }
        public int? OwnerId { get; set; }
        public string OwnerText { get; set; }
        public string DriverText { get; set; }
        /// <summary>
        /// InOrOut is a plain bool, so it is false on a new instance.
        /// </summary>
        public bool InOrOut { get; set; }
        public DateTime? LastSubRecEdit { get; set; }
        public bool? UseSubRecords { get; set; }
        public DateTime? LastBackup { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        /// <summary>
        /// The valid times are stored as strings, apart from the nullable DateTime dates, so any
        /// time format is left to callers.
        /// </summary>
        public string ValidFromTime { get; set; }
        public string ValidToTime { get; set; }
        /// <summary>
        /// ValidDays is a nullable int, with no rule on its values here.
        /// </summary>
        public int? ValidDays { get; set; }
        public string Year { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Color { get; set; }
        public string State { get; set; }
        public string Remarks { get; set; }
        public bool? IsTrailer { get; set; }
        /// <summary>
        /// WeighingsBeforeRetare is nullable; nothing here counts weighings against it.
        /// </summary>
        public int? WeighingsBeforeRetare { get; set; }
        public string TelSms { get; set; }
        public string VehicleImagePath { get; set; }
        public string VehicleImage { get; set; }
        public decimal? TarePainted { get; set; }
        /// <summary>
        /// UseRetareSchedule and the seven weekday flags are separate nullable bools, and nothing
        /// here links them, so each flag is read on its own.
        /// </summary>
        public bool? UseRetareSchedule { get; set; }
        public bool? RetareMonday { get; set; }
        public bool? RetareTuesday { get; set; }
        public bool? RetareWednesday { get; set; }
        public bool? RetareThursday { get; set; }
        public bool? RetareFriday { get; set; }
        public bool? RetareSaturday { get; set; }
        public bool? RetareSunday { get; set; }

        public Companies Company { get; set; }
        /// <summary>
        /// The Owner navigation is typed as Clients and sits with OwnerId, while OwnerText and
        /// DriverText hold free text.
        /// </summary>
        public Clients Owner { get; set; }
        public VehicleGroups VehicleGroup { get; set; }
        public ICollection<Cards> Cards { get; set; }
        public ICollection<DepartmentVehicleRestrictions> DepartmentVehicleRestrictions { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersReturnVehicle { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersVehicle { get; set; }
        public ICollection<OrderLines> OrderLines { get; set; }
        public ICollection<Orders> OrdersTrailer { get; set; }
        public ICollection<Orders> OrdersVehicle { get; set; }
        public ICollection<TransportRoutes> TransportRoutes { get; set; }
        public ICollection<VehicleWeights> VehicleWeights { get; set; }
    }
}
