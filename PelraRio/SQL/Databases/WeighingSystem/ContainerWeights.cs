/*
 * Stores one tare weight as a decimal under a reference number, along with the common record
 * columns and no navigation to any other row.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ContainerWeights
    {

        public int Id { get; set; }
        public bool? RecordDeleted { get; set; }
        public DateTime RecordEdited { get; set; }
        public DateTime RecordCreated { get; set; }
        public byte[] RecordVersion { get; set; }
        public int RefNo { get; set; }
        public decimal TareWeight { get; set; }

    }
}
