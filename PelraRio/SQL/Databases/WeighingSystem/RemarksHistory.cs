/*
 * Holds one remark text, tied to an entity name and id, with an optional link to a user.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class RemarksHistory
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// RelatedEntity and RelatedId are plain values with no navigation, so nothing here ties
        /// them to an actual row.
        /// </summary>
        public string RelatedEntity { get; set; }
        public int? RelatedId { get; set; }
        public string Remarks { get; set; }
        public int? UserId { get; set; }

        public Users User { get; set; }
    }
}
