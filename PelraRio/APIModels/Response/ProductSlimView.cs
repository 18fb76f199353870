using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Minimal product shape used inside other views (StorageView). A null product leaves Id 0.
    /// </summary>
    public class ProductSlimView
    {
        public int Id { get; set; }
        public ProductSlimView()
        {
        }
        public ProductSlimView(Products product)
        {
            if (product is null)
            {
                return;
            }
            this.Id = product.Id;
        }
    }
}
