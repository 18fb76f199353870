/*
 * Maps a PriceListDetails record to a response by copying its columns. For each related product,
 * product group or department that is present, it builds the nested view through that view's own
 * constructor. A null record gives an empty view, and nested views stay null when the related
 * record is absent.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// One price list detail row. The product, product group and department views are filled only
    /// when they were loaded with the row.
    /// </summary>
    public class PriceListDetailView
    {
        public PriceListDetailView() { }

        public PriceListDetailView(PriceListDetails d)
        {
            // Null input returns before any copy, leaving every value-type property at zero and
            // every reference null.
            if (d == null)
                return;
            this.Id = d.Id;
            this.RecordVersion = d.RecordVersion;
            this.RecordCreated = d.RecordCreated;
            this.RecordEdited = d.RecordEdited;
            this.RecordDeleted = d.RecordDeleted;
            this.PriceListId = d.PriceListId;
            this.DepartmentId = d.DepartmentId;
            this.ProductGroupId = d.ProductGroupId;
            this.ProductId = d.ProductId;
            this.Type = d.Type;
            this.Value = d.Value;
            this.Correction = d.Correction;
            this.Remarks = d.Remarks;
            this.CostPrice = d.CostPrice;
            // Each nested view is built only behind its own null check, so ProductView's null
            // handling is not relied on. Target-typed new picks the property's view type:
            // ProductView, ProductGroupView or DepartmentSlimView.
            if (d.Product != null) this.Product = new (d.Product);
            if (d.ProductGroup != null) this.ProductGroup = new (d.ProductGroup);
            if (d.Department != null) this.Department = new (d.Department);
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int PriceListId { get; set; }
        public int? DepartmentId { get; set; }
        public int? ProductGroupId { get; set; }
        public int? ProductId { get; set; }
        public int Type { get; set; }
        public decimal Value { get; set; }
        public decimal Correction { get; set; }
        public string Remarks { get; set; }
        public decimal CostPrice { get; set; }
        public ProductView? Product { get; set; }
        public ProductGroupView? ProductGroup { get; set; }
        public DepartmentSlimView? Department { get; set; }
    }
}
