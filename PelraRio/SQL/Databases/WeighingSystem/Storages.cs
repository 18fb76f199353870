/*
 * Holds one storage record: its name, its type, an optional product and unit, an in-flight amount,
 * a controller string with five IO numbers, and its company. It also carries the department
 * restrictions, orders and history lines that point to the storage, and the constructor gives
 * those three collections empty sets.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Storages
    {
        public Storages()
        {
            DepartmentStorageRestrictions = new HashSet<DepartmentStorageRestrictions>();
            Orders = new HashSet<Orders>();
            StorageHistory = new HashSet<StorageHistory>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public StorageTypes StorageType { get; set; }
        public int? ProductId { get; set; }
        /// <summary>
        /// Inflight is a non-nullable decimal, so a new instance starts at 0.
        /// </summary>
        public decimal Inflight { get; set; }
        public string Controller { get; set; }
        /// <summary>
        /// ControllerIo is required, while the four numbered IO fields are nullable, so only the
        /// first one always has a value.
        /// </summary>
        public int ControllerIo { get; set; }
        public int? ControllerIo1 { get; set; }
        public int? ControllerIo2 { get; set; }
        public int? ControllerIo3 { get; set; }
        public int? ControllerIo4 { get; set; }
        public int? UnitId { get; set; }
        public int? CompanyId { get; set; }
        /// <summary>
        /// StorageId has no navigation property here, unlike CompanyId, ProductId and UnitId.
        /// </summary>
        public int? StorageId { get; set; }

        public Companies Company { get; set; }
        public Products Product { get; set; }
        public Units Unit { get; set; }
        public ICollection<DepartmentStorageRestrictions> DepartmentStorageRestrictions { get; set; }
        public ICollection<Orders> Orders { get; set; }
        public ICollection<StorageHistory> StorageHistory { get; set; }
    }
}
