namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Product row of the v1 product search (TelretiaProductsController). UnitPrice may be replaced
    /// from a price list.
    /// </summary>
    public class ProductSearchView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime RecordCreated { get; set; }
        public int RefNo { get; set; }
        public int? ProductGroupId { get; set; }
        public int? ProductTypeId { get; set; }
        public decimal? SalesTax { get; set; }
        public decimal? MinimumPrice { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; }
        public string IncomeAccount { get; set; }
        public decimal? BushelAmount { get; set; }
        public decimal UnitPrice { get; set; }
        public bool? RecordDeleted { get; set; }
        public string AccountNo { get; set; }
    }
}
