/*
 * Copies a card entity into a flat response, one column at a time, with no nested views and no
 * conversion of any value. The constructor reads c with no null check, so passing null throws
 * NullReferenceException on the first property access. There is no mapping back to the entity. A
 * new column must be added both as a property and as an assignment here, or it never reaches the
 * response.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class CardView
    {
        public CardView() { }

        public CardView(Cards c)
        {
            this.Id = c.Id;
            // This is the entity's own array reference, not a copy.
            this.RecordVersion = c.RecordVersion;
            this.RecordCreated = c.RecordCreated;
            this.RecordEdited = c.RecordEdited;
            this.RecordDeleted = c.RecordDeleted;
            this.RefNo = c.RefNo;
            this.CompanyId = c.CompanyId;
            this.DepartmentId = c.DepartmentId;
            this.VehicleId = c.VehicleId;
            this.ClientId = c.ClientId;
            this.Cflag = c.Cflag;
            this.ProjectId = c.ProjectId;
            this.PjFlag = c.PjFlag;
            this.ProductId = c.ProductId;
            this.Pflag = c.Pflag;
            this.NoOfTickets = c.NoOfTickets;
            // TwoUnits is a plain bool, so it is always present in the response, while most flags
            // beside it are nullable and may be null.
            this.TwoUnits = c.TwoUnits;
            this.Active = c.Active;
            this.TicketIn = c.TicketIn;
            this.ProductApproval = c.ProductApproval;
            this.ClientGroupApproval = c.ClientGroupApproval;
            this.ExternalOrderTxt = c.ExternalOrderTxt;
            this.AddNotes = c.AddNotes;
            this.PriceOnReceipt = c.PriceOnReceipt;
            // Valid dates pass through unchanged as DateTime?, with no time-zone or date-only
            // adjustment.
            this.ValidFromDate = c.ValidFromDate;
            this.ValidToDate = c.ValidToDate;
            // Valid times stay strings exactly as stored; nothing here parses or validates them.
            this.ValidFromTime = c.ValidFromTime;
            this.ValidToTime = c.ValidToTime;
            // ValidDays is copied as a raw int? with no interpretation.
            this.ValidDays = c.ValidDays;
            this.LastBackup = c.LastBackup;
            this.SupplierId = c.SupplierId;
            this.HaulierId = c.HaulierId;
            this.Remarks = c.Remarks;
            this.SupplierProjectId = c.SupplierProjectId;
            // Only the post code id is exposed; this view never builds a PostCodeView.
            this.PostCodeId = c.PostCodeId;
            this.CountyApproval = c.CountyApproval;
            this.ProjectTypeApproval = c.ProjectTypeApproval;
            // PrintedRefNo is kept separate from the non-nullable RefNo, and either may differ
            // from the other.
            this.PrintedRefNo = c.PrintedRefNo;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// RefNo is non-nullable, so the parameterless constructor leaves it at 0.
        /// </summary>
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
        public bool TwoUnits { get; set; }
        public bool? Active { get; set; }
        public bool? TicketIn { get; set; }
        public bool? ProductApproval { get; set; }
        public bool? ClientGroupApproval { get; set; }
        public string? ExternalOrderTxt { get; set; }
        public bool? AddNotes { get; set; }
        public bool? PriceOnReceipt { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public string? ValidFromTime { get; set; }
        public string? ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        public DateTime? LastBackup { get; set; }
        public int? SupplierId { get; set; }
        public int? HaulierId { get; set; }
        public string? Remarks { get; set; }
        public int? SupplierProjectId { get; set; }
        public int? PostCodeId { get; set; }
        public bool? CountyApproval { get; set; }
        public bool? ProjectTypeApproval { get; set; }
        public int? PrintedRefNo { get; set; }
    }
}
