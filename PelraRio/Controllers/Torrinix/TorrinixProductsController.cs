/*
 * Serves an HTTP API over the product records of a yard: listing with filters, proposing the next
 * reference number, editing, creating and soft-deleting. Every action takes the yard id from the
 * route and opens its own short-lived context through DBAccess().GetContext(yardid), disposed when
 * the action ends, so no state is shared between requests. Deletion only sets RecordDeleted, and
 * the list action excludes such rows, so deleted products drop out of listings but stay in the
 * table.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Classes;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Torrinix
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [FormatFilter]
    [Route("api/torrinix/v1/Products")]
    public class TorrinixProductsController : Controller
    {
        /// <summary>
        /// Obtener productos
        /// </summary>
        /// <remarks>
        /// Obtener productos
        /// </remarks>
        /// <param name="yardid"></param>
        /// <param name="productid"></param>
        /// <param name="clientid"></param>
        /// <param name="projectid"></param>
        /// <param name="refno"></param>
        /// <param name="name"></param>
        /// <param name="productgroupid"></param>
        /// <param name="producttypeid"></param>
        /// <param name="editedDate"></param>
        /// <returns></returns>
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetProducts(
        int yardid,
        [FromQuery] int productid,
        [FromQuery] int clientid,
        [FromQuery] int projectid,
        [FromQuery] int refno,
        [FromQuery] string name,
        [FromQuery] int productgroupid,
        [FromQuery] int producttypeid,
        [FromQuery] DateTime editedDate
        )
        {
            // Fails when binding did not succeed, for example a query value that is not an int or
            // date, and returns 400 with the binding errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // An omitted editedDate binds to DateTime.MinValue, so it is replaced with a fixed
                // early cutoff and the RecordEdited filter then keeps practically every row.
                if (editedDate == DateTime.MinValue)
                {
                    editedDate = Convert.ToDateTime("1973-12-31");
                }

                // Only the deleted flag and the edit date are filtered in the query. UnitPrice is
                // computed per product by APILibrary.ProductBasePrice for the given client and
                // project at the current time, with 1 passed as its third argument.
                var products_list = await _context.Products
                    .Select(m => new
                    {
                        m.Id,
                        m.RecordCreated,
                        m.RecordEdited,
                        m.RefNo,
                        m.Name,
                        ProductGroupID = m.ProductGroup.Id,
                        ProductGroup = m.ProductGroup.Name,
                        ProductTypeID = m.ProductType.Id,
                        ProductType = m.ProductType.Name,
                        SalesTax = m.Vatpercent,
                        MinimumPrice = m.MinTotalPrice,
                        m.Remarks,
                        unit = m.Unit.Name,
                        UnitPrice = APILibrary.ProductBasePrice(clientid, projectid, 1, DateTime.Now, m.Id, yardid),
                        m.RecordDeleted
                    })
                    .Where(m => m.RecordDeleted == false && m.RecordEdited >= editedDate).ToListAsync();
                // The remaining filters run in memory on the loaded list. A zero or empty value
                // means "not filtered", so a product id, ref number, group or type of 0 can never
                // be selected. Each filter narrows the previous result, so all given criteria must
                // match.
                if (productid != 0)
                {
                    products_list = products_list.Where(m => m.Id == productid).ToList();
                }
                if (name != string.Empty && name != null)
                {
                    // Case-insensitive substring match: name "bar" matches "Rebar 12mm".
                    products_list = products_list.Where(m => m.Name.ToLower().Contains(name.ToLower())).ToList();
                }
                if (refno != 0)
                {
                    products_list = products_list.Where(m => m.RefNo == refno).ToList();
                }
                if (productgroupid != 0)
                {
                    products_list = products_list.Where(m => m.ProductGroupID == productgroupid).ToList();
                }
                if (producttypeid != 0)
                {
                    products_list = products_list.Where(m => m.ProductTypeID == producttypeid).ToList();
                }
                if (products_list == null)
                {
                    return NotFound();
                }
                return Ok(products_list);
            }
        }

        /// <summary>
        /// Obtener el siguiente numero de referencia
        /// </summary>
        /// <remarks>
        /// Obtener el siguiente numero de referencia basado en el ultimo generado
        /// </remarks>
        /// <param name="yardid"></param>
        /// <returns></returns>
        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            int result = 0;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Sorts by RefNo and takes the last RefNo + 1, i.e. highest plus one. RefNos 5, 9
                // and 12 give 13. The nullable cast makes an empty table yield null, which becomes
                // 1. Soft-deleted rows are counted too, so their numbers are not reused.
                result = _context.Products.OrderBy(m => m.RefNo).Select(m => (int?)(m.RefNo + 1)).LastOrDefault() ?? 1;
            }
            return result;
        }

        /// <summary>
        /// Editar datos del producto
        /// </summary>
        /// <remarks>
        /// Editar datos de un producto. <br />
        /// 1. Direction -> Requerido, Inicialmente no debe establecerse un valor 
        /// </remarks>
        /// <param name="yardid"></param>
        /// <param name="id"></param>
        /// <param name="products"></param>
        /// <returns></returns>
        [HttpPut("{yardid}/{id}")]
        public async Task<IActionResult> PutProducts([FromRoute] int yardid, [FromRoute] int id, [FromBody] Products products)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The route id wins over any Id in the body.
            products.Id = id;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Reads the row as currently stored. GetDatabaseValues returns null when no row
                // has that key, and the block below is then skipped.
                Products currentProduct = _context.Entry(products).GetDatabaseValues()?.ToObject() as Products;
                // properyValues es null si el registro ha sido eliminado
                if (currentProduct != null)
                {
                    // Estos valores son necesarios para guardar en la tabla
                    products.RecordVersion = currentProduct.RecordVersion;
                    // RecordCreated and CompanyId come from the stored row, so a client cannot
                    // change them through an edit.
                    products.RecordCreated = currentProduct.RecordCreated;
                    products.CompanyId = currentProduct.CompanyId;

                    // Each edit clears the deleted flag, so a PUT on a soft-deleted product
                    // restores it. The edit time is stamped with server local time, matching what
                    // GetProducts compares against.
                    products.RecordDeleted = false;
                    products.RecordEdited = DateTime.Now;
                    // These option flags are forced to false on every edit, whatever the body
                    // sends.
                    products.AddProduct = false;
                    products.AutoAddProduct = false;
                    products.AutoAddBySchedule = false;
                    products.EnableVin = false;
                    products.IncludeProduct = false;
                    products.UseCarRef = false;
                    products.UseWholesale = false;
                    products.PriceOnSecondUnit = false;
                    products.InventoryProduct = false;
                    products.PrintTicket = false;
                    // These values are taken from the stored row, so the body's values for them
                    // are ignored.
                    products.MinTotalPrice = currentProduct.MinTotalPrice;
                    products.Direction = currentProduct.Direction;
                    products.InventoryAmount = currentProduct.InventoryAmount;
                    products.PriceThreshold = currentProduct.PriceThreshold;
                    products.Exportable = currentProduct.Exportable;
                }

                _context.Entry(products).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(products).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(products).Property(o => o.Id).IsModified = false;
                // Marking the entity Modified makes SaveChanges send an UPDATE for the row keyed
                // by Id without loading a tracked copy first.
                _context.Entry(products).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A concurrency failure is answered with 404 only when the row no longer
                    // exists; any other conflict is rethrown to the caller.
                    if (!ProductsExists(id, yardid))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // Answers 201 with a link built from GetProducts and the saved entity as body.
            return CreatedAtAction("GetProducts", new { yardid, id = products.Id }, products);
        }

        /// <summary>
        /// Crear producto
        /// </summary>
        /// <remarks>
        /// Crear producto
        /// </remarks>
        /// <param name="yardid"></param>
        /// <param name="product"></param>
        /// <returns></returns>
        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostProducts(int yardid, [FromBody] Products product)
        {

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // These fields are always set to fixed values on creation, overriding anything in
                // the body. The stored values for MinTotalPrice, Direction and PriceThreshold are
                // later preserved by PutProducts, so they stay at these values unless changed
                // elsewhere.
                product.CompanyId = 1;
                product.MinTotalPrice = 0;
                product.Direction = 3;
                product.CalcFormulaId = 0;
                product.TaxExcise = 0;
                product.PriceThreshold = 0;
                product.HumidityPercent = 0;
                product.ImpuritiesPercent = 0;
                product.BaseMoisture = 0;
                product.LbsperBushel = 0;
                product.ShrinkFactor = 0;
                _context.Products.Add(product);
                await _context.SaveChangesAsync();
            }

            // product.Id is read after SaveChangesAsync, so it holds the value the save left on
            // the entity.
            return CreatedAtAction("GetProducts", new { yardid, id = product.Id }, product);
        }

        /// <summary>
        /// Soft Delete o eliminar temporalmente un producto 
        /// </summary>
        /// <remarks>
        /// Eliminar temporalmente un producto 
        /// </remarks>
        /// <param name="yardid"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> DeleteProducts([FromRoute] int yardid, [FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Finds the product whether or not it is already deleted, so repeating a delete
                // still returns 200.
                var products = await _context.Products.SingleOrDefaultAsync(m => m.Id == id);
                if (products == null)
                {
                    return NotFound();
                }

                // Soft delete: the row stays in the table and is only hidden from GetProducts,
                // which filters on this flag.
                products.RecordDeleted = true;
                _context.Products.Update(products);
                await _context.SaveChangesAsync();

                // Returns the updated entity, with RecordDeleted now true.
                return Ok(products);
            }
        }

        /// <summary>
        /// Uses a fresh context, separate from the one whose save failed. Soft-deleted rows still
        /// count as existing here.
        /// </summary>
        private bool ProductsExists(int id, int yardid)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                return _context.Products.Any(e => e.Id == id);
            }
        }
    }
}
