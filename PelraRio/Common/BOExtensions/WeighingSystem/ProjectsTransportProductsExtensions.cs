/*
 * Checks that a service product row refers to a product that exists.
 */
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem;

public static class ProjectsTransportProductsExtensions
{
    public static void Validate(this ProjectsTransportProducts self, WeighingSystemContext w8Ctx)
    {

        // A loaded Product navigation matching ProductId is dropped, leaving the foreign key alone
        // to carry the link.
        if (self.Product != null && self.Product.Id == self.ProductId)
        {
            self.Product = null;
        }
       
        if(!w8Ctx.Products.Any(product => product.Id == self.ProductId))
        {
            throw new EntityValidationException($"ProductId {self.ProductId} (in service products) does not exist");
        }
        

    }
}
