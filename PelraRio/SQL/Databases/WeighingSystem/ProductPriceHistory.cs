/*
 * One recorded price for a product, with the editor's id and optional bitumen and oil adjustments.
 * ProductId and EditedBy are plain non-nullable ints with no navigation properties.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProductPriceHistory
    {
        public int Id               { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted    { get; set; }
        public int RefNo              { get; set; }
        public int ProductId          { get; set; }
        /// <summary>
        /// Nullable, so a history row may carry no price.
        /// </summary>
        public decimal? Price         { get; set; }
        public int EditedBy           { get; set; }
        public string Remarks         { get; set; }
        public decimal? BitumenPriceAdj { get; set; }
        public decimal? OilPriceAdj   { get; set; }
    }
}
