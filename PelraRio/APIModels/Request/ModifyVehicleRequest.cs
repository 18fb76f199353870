/*
 * Defines two request shapes for a vehicle that share the same descriptive, contact,
 * validity-window, image, tare and retare-schedule fields. ModifyVehicleRequestV2 has
 * RecordCreated and RecordEdited, a nullable RefNo and a non-nullable InOrOut, but no Id.
 * ModifyVehicleRequest instead has a non-nullable Id and RefNo and a nullable InOrOut, and no
 * record timestamps. Neither class has RecordDeleted or any validation attribute, and neither
 * derives from the other, so a field added to one must be added to the other separately.
 */
namespace PelraRio.APIModels.Request
{
    public class ModifyVehicleRequestV2
    {
        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public int? RefNo { get; set; }

        public string RegNo { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public int CompanyId { get; set; }

        public int? VehicleGroupId { get; set; }

        public int? OwnerId { get; set; }

        public string OwnerText { get; set; }

        public string DriverText { get; set; }

        /// <summary>
        /// InOrOut is non-nullable in this class, so an omitted value arrives as false and cannot
        /// be told apart from an explicit false.
        /// </summary>
        public bool InOrOut { get; set; }

        public DateTime? LastSubRecEdit { get; set; }

        public bool? UseSubRecords { get; set; }

        public DateTime? LastBackup { get; set; }

        public DateTime? ValidFromDate { get; set; }

        public DateTime? ValidToDate { get; set; }

        public string ValidFromTime { get; set; }

        public string ValidToTime { get; set; }

        public int? ValidDays { get; set; }

        public string Year { get; set; }

        public string Make { get; set; }

        public string Model { get; set; }

        public string Color { get; set; }

        public string State { get; set; }

        public string Remarks { get; set; }

        public bool? IsTrailer { get; set; }

        /// <summary>
        /// WeighingsBeforeRetare, UseRetareSchedule and the seven day flags below are independent
        /// nullable values. Nothing in this class requires any day flag to be set when
        /// UseRetareSchedule is true.
        /// </summary>
        public int? WeighingsBeforeRetare { get; set; }

        public string TelSms { get; set; }

        public string VehicleImagePath { get; set; }

        public string VehicleImage { get; set; }

        /// <summary>
        /// TarePainted is a decimal? matching the field of the same name on ModifyTicketRequest.
        /// </summary>
        public decimal? TarePainted { get; set; }

        public bool? UseRetareSchedule { get; set; }

        public bool? RetareMonday { get; set; }

        public bool? RetareTuesday { get; set; }

        public bool? RetareWednesday { get; set; }

        public bool? RetareThursday { get; set; }

        public bool? RetareFriday { get; set; }

        public bool? RetareSaturday { get; set; }

        public bool? RetareSunday { get; set; }
    }

    public class ModifyVehicleRequest
    {
        /// <summary>
        /// Id and RefNo are non-nullable here, so a body without them yields 0 for each. V2 has no
        /// Id and a nullable RefNo.
        /// </summary>
        public int Id { get; set; }

        public int RefNo { get; set; }

        public string RegNo { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public int CompanyId { get; set; }

        public int? VehicleGroupId { get; set; }

        public int? OwnerId { get; set; }

        public string OwnerText { get; set; }

        public string DriverText { get; set; }

        /// <summary>
        /// InOrOut is nullable in this class, unlike V2, so a missing value stays null instead of
        /// becoming false.
        /// </summary>
        public bool? InOrOut { get; set; }

        public DateTime? LastSubRecEdit { get; set; }

        public bool? UseSubRecords { get; set; }

        public DateTime? LastBackup { get; set; }

        public DateTime? ValidFromDate { get; set; }

        public DateTime? ValidToDate { get; set; }

        public string ValidFromTime { get; set; }

        public string ValidToTime { get; set; }

        public int? ValidDays { get; set; }

        public string Year { get; set; }

        public string Make { get; set; }

        public string Model { get; set; }

        public string Color { get; set; }

        public string State { get; set; }

        public string Remarks { get; set; }

        public bool? IsTrailer { get; set; }

        public int? WeighingsBeforeRetare { get; set; }

        public string TelSms { get; set; }

        public string VehicleImagePath { get; set; }

        public string VehicleImage { get; set; }

        public decimal? TarePainted { get; set; }

        public bool? UseRetareSchedule { get; set; }

        public bool? RetareMonday { get; set; }

        public bool? RetareTuesday { get; set; }

        public bool? RetareWednesday { get; set; }

        public bool? RetareThursday { get; set; }

        public bool? RetareFriday { get; set; }

        public bool? RetareSaturday { get; set; }

        public bool? RetareSunday { get; set; }
    }
}
