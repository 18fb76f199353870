/*
 * Links a project, a department and a vehicle type to a transport price and a cost price. Each of
 * the three link ids is nullable, so a row may leave any of them unset.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProjectsVehicleTypes
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? ProjectId { get; set; }
        public int? DepartmentId { get; set; }
        public int? VehicleTypeId { get; set; }
        /// <summary>
        /// Both prices are nullable, so no value is distinct from a price of 0.
        /// </summary>
        public decimal? TransportPrice { get; set; }
        public decimal? CostPrice { get; set; }
        public int? CostPriceType { get; set; }
        public bool? AddProduct { get; set; }

        public Departments Department { get; set; }
        public Projects Project { get; set; }
        public VehicleTypes VehicleType { get; set; }
    }
}
