/*
 * Links a product to a supplier under a code, where the supplier is typed as a Clients row rather
 * than a separate supplier type.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class ProductSuppliers {
        public int Id                      { get; set; }
        public byte[] RecordVersion        { get; set; }
        public bool? RecordDeleted         { get; set; }
        public DateTime RecordEdited      { get; set; }
        public DateTime RecordCreated     { get; set; }
        public string Code                 { get; set; }
        /// <summary>
        /// Both ids are nullable, so either navigation below may be null.
        /// </summary>
        public int? ProductId              { get; set; }
        public int? SupplierId             { get; set; }
        public string Remarks              { get; set; }

        public Products Product { get; set; }
        public Clients Supplier { get; set; }
    }
}
