/*
 * Pairs a department with a storage through two nullable keys, so either side may be absent on a
 * row.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class DepartmentStorageRestrictions
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int? DepartmentId { get; set; }

        public int? StorageId { get; set; }

        /// <summary>
        /// The navigation named Storage has type Departments, while the Storages row is reached
        /// through StorageNavigation.
        /// </summary>
        public Departments Storage { get; set; }
        public Storages StorageNavigation { get; set; }
    }
}
