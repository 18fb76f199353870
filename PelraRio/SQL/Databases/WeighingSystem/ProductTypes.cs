/*
 * A named, company-scoped product type that groups products and carries payment settings: a
 * payment type code, hold days and a project-delivery flag. The constructor starts only Products
 * empty; Company stays null until it is set or loaded.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ProductTypes
    {
        public ProductTypes()
        {
            Products = new HashSet<Products>();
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
        public string Remarks { get; set; }
        /// <summary>
        /// A plain nullable int, not an enum, so any integer value is accepted.
        /// </summary>
        public int? PaymentType { get; set; }
        public int? HoldPaymentDays { get; set; }
        public bool? AccumulateProjectDelivered { get; set; }
        public Companies Company { get; set; }

        public ICollection<Products> Products { get; set; }
    }
}
