/*
 * Builds the full vehicle response from a Vehicles entity. VehicleSlimView's constructor runs
 * first with the same entity, then this one copies the record stamps, ownership, validity window,
 * description and retare settings. The owner and the tare weights become their own views only when
 * the entity carries them, so the result depends on what the query loaded with the vehicle.
 * Nothing here reads the database.
 */
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Full vehicle view. Owner and VehicleWeights are set only when they were loaded with the
    /// vehicle.
    /// </summary>
    public class VehicleView : VehicleSlimView
    {
        public VehicleView() { }

        /// <summary>
        /// base(v) runs before the body, so a null vehicle gets whatever VehicleSlimView's
        /// constructor leaves for null plus defaults for every field declared here.
        /// </summary>
        public VehicleView(Vehicles v) : base(v)
        {
            if (v == null)
                return;
            this.RecordVersion = v.RecordVersion;
            this.RecordCreated = v.RecordCreated;
            this.RecordEdited = v.RecordEdited;
            this.RecordDeleted = v.RecordDeleted;
            this.Email = v.Email;
            this.CompanyId = v.CompanyId;
            this.VehicleGroupId = v.VehicleGroupId;
            this.OwnerId = v.OwnerId;
            this.OwnerText = v.OwnerText;
            this.DriverText = v.DriverText;
            this.InOrOut = v.InOrOut;
            this.LastSubRecEdit = v.LastSubRecEdit;
            this.UseSubRecords = v.UseSubRecords;
            this.LastBackup = v.LastBackup;
            this.ValidFromDate = v.ValidFromDate;
            this.ValidToDate = v.ValidToDate;
            // ValidFromTime and ValidToTime are copied as strings; nothing here parses them or
            // checks them against ValidFromDate and ValidToDate.
            this.ValidFromTime = v.ValidFromTime;
            this.ValidToTime = v.ValidToTime;
            this.ValidDays = v.ValidDays;
            this.Year = v.Year;
            this.Make = v.Make;
            this.Model = v.Model;
            this.Color = v.Color;
            this.State = v.State;
            this.Remarks = v.Remarks;
            this.IsTrailer = v.IsTrailer;
            this.WeighingsBeforeRetare = v.WeighingsBeforeRetare;
            this.TelSms = v.TelSms;
            this.VehicleImagePath = v.VehicleImagePath;
            this.VehicleImage = v.VehicleImage;
            this.TarePainted = v.TarePainted;
            this.UseRetareSchedule = v.UseRetareSchedule;
            // The seven day flags are copied as stored and UseRetareSchedule is not consulted, so
            // a day flag can read true while the schedule is off.
            this.RetareMonday = v.RetareMonday;
            this.RetareTuesday = v.RetareTuesday;
            this.RetareWednesday = v.RetareWednesday;
            this.RetareThursday = v.RetareThursday;
            this.RetareFriday = v.RetareFriday;
            this.RetareSaturday = v.RetareSaturday;
            this.RetareSunday = v.RetareSunday;
            // OwnerId and OwnerText are copied regardless of this check, so a caller may see an
            // OwnerId with a null Owner when the owner row was not loaded.
            if (v.Owner != null)
                this.Owner = new(v.Owner);
            // An empty collection is treated like a missing one: VehicleWeights stays null rather
            // than becoming an empty list, so readers must check for null. Each weight row maps
            // one to one, in the collection's order, to a VehicleWeightView.
            if (v.VehicleWeights != null && v.VehicleWeights.Count > 0)
                this.VehicleWeights = v.VehicleWeights.Select(w => new VehicleWeightView(w)).ToList();
        }

        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string? Email { get; set; }
        public int CompanyId { get; set; }
        public int VehicleGroupId { get; set; }
        public int? OwnerId { get; set; }
        public string? OwnerText { get; set; }
        public string? DriverText { get; set; }
        public bool InOrOut { get; set; }
        public DateTime? LastSubRecEdit { get; set; }
        public bool? UseSubRecords { get; set; }
        public DateTime? LastBackup { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public string? ValidFromTime { get; set; }
        public string? ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        public string? Year { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public string? Color { get; set; }
        public string? State { get; set; }
        public string? Remarks { get; set; }
        public bool? IsTrailer { get; set; }
        public int? WeighingsBeforeRetare { get; set; }
        public string? TelSms { get; set; }
        public string? VehicleImagePath { get; set; }
        public string? VehicleImage { get; set; }
        public decimal? TarePainted { get; set; }
        public bool? UseRetareSchedule { get; set; }
        public bool? RetareMonday { get; set; }
        public bool? RetareTuesday { get; set; }
        public bool? RetareWednesday { get; set; }
        public bool? RetareThursday { get; set; }
        public bool? RetareFriday { get; set; }
        public bool? RetareSaturday { get; set; }
        public bool? RetareSunday { get; set; }
        public ClientSlimViewV2? Owner { get; set; }
        public List<VehicleWeightView>? VehicleWeights { get; set; }
    }
}
