/*
 * Copies a ProductGroups record column by column into a response. A null group returns early,
 * leaving Id, RefNo and CompanyId at 0 and every reference or nullable field null.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProductGroupView
    {
        public ProductGroupView() { }

        public ProductGroupView(ProductGroups? g)
        {
            // The early return is what makes the nullable parameter usable, because every line
            // below reads from the group.
            if (g == null)
                return;
            this.Id = g.Id;
            this.RecordVersion = g.RecordVersion;
            this.RecordCreated = g.RecordCreated;
            this.RecordEdited = g.RecordEdited;
            this.RecordDeleted = g.RecordDeleted;
            this.RefNo = g.RefNo;
            this.Name = g.Name;
            this.CompanyId = g.CompanyId;
            this.Flag1 = g.Flag1;
            // Rgb is copied as the stored int, with no conversion.
            this.Rgb = g.Rgb;
            this.Remarks = g.Remarks;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public bool? Flag1 { get; set; }
        public int? Rgb { get; set; }
        public string? Remarks { get; set; }
    }
}
