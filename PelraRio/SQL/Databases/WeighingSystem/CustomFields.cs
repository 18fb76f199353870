/*
 * Keeps one named value per department, and both Type and Value are strings, so any conversion of
 * Value according to Type must happen in the code that reads it.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class CustomFields
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int DepartmentId { get; set; }
        public string Value { get; set; }

    }
}
