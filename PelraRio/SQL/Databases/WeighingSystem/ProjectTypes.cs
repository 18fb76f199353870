/*
 * Holds one project type record, plus the orders and projects that refer back to it.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProjectTypes
    {
        /// <summary>
        /// Starts both collections as empty sets, so callers can add related orders or projects at
        /// once without a null check.
        /// </summary>
        public ProjectTypes()
        {
            Orders = new HashSet<Orders>();
            Projects = new HashSet<Projects>();
        }

        public int Id { get; set; }
        /// <summary>
        /// RecordDeleted is nullable, so it has three states: true, false or no value.
        /// </summary>
        public bool? RecordDeleted { get; set; }
        public DateTime RecordEdited { get; set; }
        public DateTime RecordCreated { get; set; }
        public byte[] RecordVersion { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Remarks { get; set; }
        public int Reaction { get; set; }
        public bool? DisableCustomer { get; set; }
        public bool? DisableSupplier { get; set; }
        public bool? DisableHaulier { get; set; }
        public bool? IgnoreTare { get; set; }
        public int? Rgb { get; set; }

        public ICollection<Orders> Orders { get; set; }
        public ICollection<Projects> Projects { get; set; }
    }
}
