/*
 * Holds one scheduled email entry: the target address, the client and contact ids, the due time,
 * whether and when it was sent, and an error code string.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ScheduledEmails
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public bool? RecordDeleted { get; set; }
        public DateTime RecordEdited { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool? EmailSent { get; set; }
        public DateTime? TimeSent { get; set; }
        public string ErrorCode { get; set; }
        public DateTime? ScheduledDateTime { get; set; }
        public string SendToEmail { get; set; }
        /// <summary>
        /// ClientId and ClientContactId have no navigation properties here, so they are plain
        /// numbers.
        /// </summary>
        public int? ClientId { get; set; }
        public int? ClientContactId { get; set; }
    }
}
