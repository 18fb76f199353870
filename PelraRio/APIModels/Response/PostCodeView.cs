/*
 * Builds a postcode response from a PostCodes record by copying its columns one by one and adding
 * the region's name from the related region. A null record gives an empty view with Id 0 and
 * default record dates.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class PostCodeView
    {
        public PostCodeView() { }

        /// <summary>
        /// RegionName is filled only when the region was loaded with the postcode.
        /// </summary>
        public PostCodeView(PostCodes? p)
        {
            // Null input leaves every property at its default, so callers may pass a postcode that
            // was not found.
            if (p == null)
                return;
            this.Id = p.Id;
            this.RecordCreated = p.RecordCreated;
            this.RecordEdited = p.RecordEdited;
            this.RecordDeleted = p.RecordDeleted;
            this.PostCode = p.PostCode;
            this.PostOffice = p.PostOffice;
            this.RegionId = p.RegionId;
            // The null-conditional read keeps a postcode without its region from throwing, and
            // RegionId is still copied.
            this.RegionName = p.Region?.Name;
            this.CountyNo = p.CountyNo;
            this.CountyName = p.CountyName;
            this.Remarks = p.Remarks;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string PostCode { get; set; }
        public string PostOffice { get; set; }
        public int? RegionId { get; set; }
        public string? RegionName { get; set; }
        public int? CountyNo { get; set; }
        public string? CountyName { get; set; }
        public string? Remarks { get; set; }
    }
}
