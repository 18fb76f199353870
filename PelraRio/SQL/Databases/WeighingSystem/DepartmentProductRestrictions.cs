/*
 * Ties a department to a product or a product group, with an optional value, units and use counts.
 * The product and group keys are both nullable, and only the department and the product have
 * navigations.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class DepartmentProductRestrictions
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int DepartmentId { get; set; }

        public int? ProductId { get; set; }

        public decimal? Value { get; set; }

        public int? Units { get; set; }

        /// <summary>
        /// UsesCount and UsesCountTrigger are both nullable ints, so either may be missing; the
        /// product and the product group each have their own nullable trigger date below.
        /// </summary>
        public int? UsesCount { get; set; }

        public int? UsesCountTrigger { get; set; }

        public int? ProductGroupId { get; set; }

        public DateTime? ProductTriggerDate { get; set; }
        public DateTime? ProductGroupTriggerDate { get; set; }

        public Departments Department { get; set; }
        public Products Product { get; set; }
    }
}
