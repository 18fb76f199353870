/*
 * A named, numbered limit with an optional product, company, price and reset settings. It holds
 * only ids and no navigation properties, so linked products or companies must be fetched by
 * ProductId or CompanyId.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProductLimits
    {
        public int Id               { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted    { get; set; }
        public int RefNo              { get; set; }
        public string Name            { get; set; }
        /// <summary>
        /// Every limit setting is nullable, and null stays distinct from zero.
        /// </summary>
        public decimal? Limit         { get; set; }
        public int? ProductId         { get; set; }
        public int? Reset             { get; set; }
        public int? NbrDays           { get; set; }
        public int? Action            { get; set; }
        public decimal? Price         { get; set; }
        public string Remarks         { get; set; }
        public int? CompanyId         { get; set; }
        public DateTime? ResetDate    { get; set; } 
    }
}
