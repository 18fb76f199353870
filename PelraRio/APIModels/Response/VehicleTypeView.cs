/*
 * Copies a VehicleTypes row into a response shape: its id, record stamps, reference number, name
 * and remarks.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class VehicleTypeView
    {
        public VehicleTypeView() { }

        /// <summary>
        /// A null type returns at once, leaving Id and RefNo at 0, both dates at DateTime.MinValue
        /// and the rest null.
        /// </summary>
        public VehicleTypeView(VehicleTypes t)
        {
            if (t == null)
                return;
            this.Id = t.Id;
            this.RecordVersion = t.RecordVersion;
            this.RecordCreated = t.RecordCreated;
            this.RecordEdited = t.RecordEdited;
            this.RecordDeleted = t.RecordDeleted;
            this.RefNo = t.RefNo;
            this.Name = t.Name;
            this.Remarks = t.Remarks;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string? Remarks { get; set; }
    }
}
