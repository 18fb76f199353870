/*
 * One price entry in a price list, scoped by nullable department, product group and product ids,
 * holding a value, a correction and a cost price.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class PriceListDetails {

        public int Id                      { get; set; }
        public byte[] RecordVersion        { get; set; }
        public DateTime RecordCreated     { get; set; }
        public DateTime RecordEdited      { get; set; }
        public bool? RecordDeleted         { get; set; }
        public int PriceListId             { get; set; }
        /// <summary>
        /// Each scope id is nullable, so an entry may leave any of them unset.
        /// </summary>
        public int? DepartmentId           { get; set; }
        public int? ProductGroupId         { get; set; }
        public int? ProductId              { get; set; }
        public int Type                    { get; set; }
        public decimal Value               { get; set; }
        public decimal Correction          { get; set; }
        public string Remarks              { get; set; }
        public decimal CostPrice           { get; set; }

        public Departments Department    { get; set; }
        /// <summary>
        /// Newtonsoft skips this back-reference when serializing, so serializing a PriceLists with
        /// its PriceListDetails does not loop from each detail back to its list.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public PriceLists PriceList      { get; set; }
        public Products Product          { get; set; }
        public ProductGroups ProductGroup{ get; set; }
    }
}
