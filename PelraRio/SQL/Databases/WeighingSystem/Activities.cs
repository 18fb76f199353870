/*
 * Entity class for one activity row: a byte-array row version, scalar columns, and nullable
 * foreign-key ids, each paired with a navigation to users, orders, products, vehicles or projects.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class Activities
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public int? Type { get; set; }
        public bool? Presence { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// User and Order are virtual, so only these two navigations can be overridden by a derived
        /// or proxy type.
        /// </summary>
        public virtual Users User { get; set; }
        public int? OrderId { get; set; }
        public virtual Orders Order { get; set; }
        public int? ProductId { get; set; }
        public Products Product { get; set; }
        public int? VehicleId { get; set; }
        public Vehicles Vehicle { get; set; }
        public int? ProjectId { get; set; }
        public Projects Project { get; set; }
        /// <summary>
        /// CreatedUserId with CreatedByUser is a second link to Users, separate from UserId and
        /// User.
        /// </summary>
        public int? CreatedUserId { get; set; }
        public Users CreatedByUser { get; set; }
    }
}
