/*
 * Entity class for a card row that ties a required company and reference number to optional
 * vehicle, client, project, product, supplier, haulier, supplier project and post code, each with
 * a navigation, plus validity and approval settings.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class Cards
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public int CompanyId { get; set; }
        public int? DepartmentId { get; set; }
        public int? VehicleId { get; set; }
        public int? ClientId { get; set; }
        public bool? Cflag { get; set; }
        public int? ProjectId { get; set; }
        public bool? PjFlag { get; set; }
        public int? ProductId { get; set; }
        public bool? Pflag { get; set; }
        public int? NoOfTickets { get; set; }
        /// <summary>
        /// TwoUnits is one of the few non-nullable flags here, so every card row carries a definite
        /// value for it.
        /// </summary>
        public bool TwoUnits { get; set; }
        public bool? Active { get; set; }
        public bool? TicketIn { get; set; }
        public bool? ProductApproval { get; set; }
        public bool? ClientGroupApproval { get; set; }
        public string ExternalOrderTxt { get; set; }
        public bool? AddNotes { get; set; }
        public bool? PriceOnReceipt { get; set; }
        /// <summary>
        /// Validity is split across types: ValidFromDate and ValidToDate are nullable DateTime
        /// values, while ValidFromTime and ValidToTime are strings that any time-of-day check must
        /// parse, and ValidDays is a nullable int.
        /// </summary>
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public string ValidFromTime { get; set; }
        public string ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        public DateTime? LastBackup { get; set; }
        public int? SupplierId { get; set; }
        public int? HaulierId { get; set; }
        public string Remarks { get; set; }
        public int? SupplierProjectId { get; set; }
        public int? PostCodeId { get; set; }
        public bool? CountyApproval { get; set; }
        public bool? ProjectTypeApproval { get; set; }
        public int? PrintedRefNo { get; set; }
        public Clients Client { get; set; }
        public Companies Company { get; set; }
        public Departments Department { get; set; }
        /// <summary>
        /// Haulier and Supplier are typed Clients, like Client, so three navigations reach the same
        /// entity type, told apart only by HaulierId, SupplierId and ClientId.
        /// </summary>
        public Clients Haulier { get; set; }
        public PostCodes PostCode { get; set; }
        public Products Product { get; set; }
        public Projects Project { get; set; }
        public Clients Supplier { get; set; }
        /// <summary>
        /// SupplierProject is a second Projects navigation beside Project, matched to
        /// SupplierProjectId.
        /// </summary>
        public Projects SupplierProject { get; set; }
        public Vehicles Vehicle { get; set; }
    }
}
