/*
 * Turns a ProjectsTransportProducts row into a view holding its id, its product wrapped as a
 * ProductView, a price override and a quantity.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ExternalOrderServiceProductView
    {
        public ExternalOrderServiceProductView()
        {
        }

        public ExternalOrderServiceProductView(ProjectsTransportProducts itm)
        {
            if (itm == null) { return; }

            Id = itm.Id;
            Product = new ProductView(itm.Product);
            // A stored unit price of 0 counts as no override. For example, 0 becomes null while
            // 12.50 stays 12.50.
            UnitPriceOverride = itm.UnitPrice == 0 ? null : itm.UnitPrice;
            Quantity = itm.Amount;
        }

        public int Id { get; set; }
        public ProductView Product { get; set; }
        public decimal? UnitPriceOverride { get; set; }
        public decimal? Quantity { get; set; }
    }
}
