/*
 * Entity class for a client group under a company that carries price list, credit limit, product
 * limit, payment terms and an Rgb integer, and owns collections of its clients and orders.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class ClientGroups
    {
        public ClientGroups()
        {
            // Both collections start empty, so clients and orders can be added to a new group
            // before it is saved.
            Clients = new HashSet<Clients>();
            Orders = new HashSet<Orders>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public int? PriceListId { get; set; }
        public bool? AutoEnable { get; set; }
        public bool? Flag1 { get; set; }
        public int? Rgb { get; set; }
        /// <summary>
        /// CreditLimitId and ProductLimitId are bare ids with no navigations, unlike PriceListId.
        /// </summary>
        public int? CreditLimitId { get; set; }
        public int? TermsOfPayment { get; set; }
        public string Remarks { get; set; }
        public int? ProductLimitId { get; set; }

        public Companies Company { get; set; }
        public PriceLists PriceList { get; set; }
        public ICollection<Clients> Clients { get; set; }
        public ICollection<Orders> Orders { get; set; }
    }
}
