/*
 * Maps a PriceLists record to a response with its details, converting each detail through
 * PriceListDetailView so that every detail row carries its own product, group and department
 * views. Validity dates, times and days are passed through unchanged.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// A price list with its detail rows. A null list gives an empty view with Id 0.
    /// </summary>
    public class PriceListView
    {
        public PriceListView() { }

        public PriceListView(PriceLists p)
        {
            // Returning before any copy means a null list also leaves Details null, not empty.
            if (p == null)
                return;
            this.Id = p.Id;
            this.RecordVersion = p.RecordVersion;
            this.RecordCreated = p.RecordCreated;
            this.RecordEdited = p.RecordEdited;
            this.RecordDeleted = p.RecordDeleted;
            this.RefNo = p.RefNo;
            this.Name = p.Name;
            this.CompanyId = p.CompanyId;
            this.ValidFromDate = p.ValidFromDate;
            this.ValidToDate = p.ValidToDate;
            this.ValidFromTime = p.ValidFromTime;
            this.ValidToTime = p.ValidToTime;
            this.ValidDays = p.ValidDays;
            this.Remarks = p.Remarks;
            this.PriceStructure = p.PriceStructure;
            // The null-conditional Select leaves Details null when PriceListDetails is null, and
            // gives an empty list when the collection has no rows. ToList builds a new list of
            // views at once, so Details does not hold the record's own collection.
            this.Details = p.PriceListDetails?.Select(d => new PriceListDetailView(d)).ToList();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public string ValidFromTime { get; set; }
        public string ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        public string Remarks { get; set; }
        public string PriceStructure { get; set; }
        public List<PriceListDetailView> Details { get; set; }
    }
}
