using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProductRestrictionView
    {
        public ProductRestrictionView() { }

        /// <summary>
        /// The product and department views are always present. When the related record was not
        /// loaded they carry only the id.
        /// </summary>
        public ProductRestrictionView(DepartmentProductRestrictions restriction)
        {
            if (restriction == null)
                return;
            this.Id = restriction.Id;
            this.RecordCreated = restriction.RecordCreated;
            if (restriction.Product != null)
                this.Product = new(restriction.Product);
            else this.Product = new() { Id = restriction.ProductId ?? 0 };
            if (restriction.Department != null)
                this.Department = new(restriction.Department);
            else this.Department = new() { Id = restriction.DepartmentId };
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public ProductView? Product { get; set; }
        public DepartmentSlimView? Department { get; set; }
    }
}
