/*
 * Copies one VehicleWeights row into a response shape: the vehicle and vehicle type it belongs to,
 * its tare and maximum weights, tare date, volume, use count, user and record stamps. VehicleView
 * builds a list of these from a vehicle's loaded weights.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class VehicleWeightView
    {
        public VehicleWeightView() { }

        /// <summary>
        /// A null row returns at once; TareWeight stays 0 and TareDate DateTime.MinValue, not null,
        /// because both are non-nullable, so a caller cannot tell them from real values.
        /// </summary>
        public VehicleWeightView(VehicleWeights w)
        {
            if (w == null)
                return;
            this.Id = w.Id;
            this.RecordVersion = w.RecordVersion;
            this.RecordCreated = w.RecordCreated;
            this.RecordEdited = w.RecordEdited;
            this.RecordDeleted = w.RecordDeleted;
            this.VehicleId = w.VehicleId;
            this.VehicleTypeId = w.VehicleTypeId;
            this.TareWeight = w.TareWeight;
            this.MaxWeight = w.MaxWeight;
            this.Flag1 = w.Flag1;
            this.Remarks = w.Remarks;
            this.UseCount = w.UseCount;
            this.TareDate = w.TareDate;
            this.Volume = w.Volume;
            this.UserId = w.UserId;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int VehicleId { get; set; }
        public int? VehicleTypeId { get; set; }
        public decimal TareWeight { get; set; }
        public decimal? MaxWeight { get; set; }
        public bool? Flag1 { get; set; }
        public string? Remarks { get; set; }
        public int? UseCount { get; set; }
        public DateTime TareDate { get; set; }
        public decimal? Volume { get; set; }
        public int? UserId { get; set; }
    }
}
