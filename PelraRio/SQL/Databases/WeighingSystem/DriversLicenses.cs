/*
 * Holds one driver's license row: a number, an Image string, optional issue and expiration dates
 * and a nullable CustomerId, with no navigation to other rows.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class DriversLicenses
    {
        /// <summary>
        /// Empty constructor, since this class has no collections to create.
        /// </summary>
        public DriversLicenses()
        {
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public string Number { get; set; }

        public string Image { get; set; }

        public DateTime? IssueDate { get; set; }

        public DateTime? Expiration { get; set; }

        public int? CustomerId { get; set; }
    }
}
