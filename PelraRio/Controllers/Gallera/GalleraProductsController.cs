/*
 * Serves a GET endpoint that returns a yard's products that are not marked deleted, each with id,
 * creation time, deletion flag, name and unit name. The products are loaded once from the context
 * opened for the yard. Id, name search, ordering and limit are then applied in memory in that
 * order. The "top" ordering also counts order lines per product in a date window and keeps only
 * ranked products.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace PelraRio.Controllers.Gallera
{
    [FormatFilter]
    [Route("api/gallera/v1/products")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GalleraProductsController : Controller
    {
      
        public GalleraProductsController()
        { 
        }

      
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetProducts(int yardid, [FromQuery] int productid,[FromQuery] int limit, [FromQuery] string order,[FromQuery] string search, [FromQuery] int days )
        {
            
            if (ModelState.IsValid)
            {
                // The context is opened per request for this yardid and disposed when the block
                // ends, so the "top" branch's order-line query must stay inside it.
                using (var context = new DBAccess().GetContext(yardid))
                {

                        // Only the deletion filter and projection reach the database; every later
                        // filter works on this in-memory list.
                        var products =await  context.Products.Select(m => new { m.Id, m.RecordCreated, m.RecordDeleted, m.Name, unit = m.Unit.Name   }).Where(m=>m.RecordDeleted==false).ToListAsync();
                        

                        if(productid!=0)
                        {
                            products = products.Where(m => m.Id == productid).ToList();
                        }
                        if (!string.IsNullOrEmpty(search))
                        {
                            // Lower-casing both sides gives a case-insensitive substring match, so
                            // "bolt" matches "Steel Bolt".
                            products = products.Where(m => m.Name.ToLower().Contains(search.ToLower())).ToList();
                        }

                        // Order values other than desc, asc or top leave the list in the order it
                        // was loaded.
                        if (!string.IsNullOrEmpty(order))
                        {
                            
                            switch (order.ToLower())
                            {
                                case "desc": products = products.OrderByDescending(m => m.RecordCreated).ToList();
                                    break;
                                case "asc": products = products.OrderBy(m => m.RecordCreated).ToList();
                                    break;
                                case "top":
                                    var searchDate = DateTime.Now;
                                    // days is the look-back window, so days=7 counts order lines
                                    // from the last seven days, and days=0 looks back 3650 days
                                    // instead.
                                    if (days == 0)
                                    {
                                        searchDate = searchDate.AddDays(-3650);
                                    }
                                    else
                                    {
                                        searchDate = searchDate.AddDays(days * -1);
                                    }
                                   

                                    // Groups order lines created since searchDate by product id
                                    // and ranks them by line count, most-ordered first.
                                    var orderlines = context.OrderLines
                                 .Where(or=>or.RecordCreated>=searchDate)
                                .GroupBy(o => o.ProductId)
                                .Select(pi => new
                                {
                                    ID = pi.Key,

                                    count = pi.Count(),

                                })
                                .OrderByDescending(or=>or.count)
                                .ToList();
                                    if (limit != 0)
                                    {
                                        orderlines = orderlines.Take(limit).ToList();

                                    }

                                    var topProductIds = orderlines.Select(i => i.ID).ToList();

                                    // Products without order lines in the window are dropped, and
                                    // the rest follow the ranking, so ids [9,4] yield product 9
                                    // before product 4.
                                    products = products.Where(v => (topProductIds.Contains(v.Id))).OrderBy(v => topProductIds.IndexOf(v.Id)).ToList();
                                   
                                    break;

                            }
                        }
                        // A limit of 0 means no cap; any other limit takes the first N after
                        // ordering.
                        if (limit != 0)
                        {
                            products = products.Take(limit).ToList();
                        }

                        if (products == null)
                        {
                            return NotFound();
                        }
                        else
                        {
                            return Ok(products);
                        }
                }
            }
            else
            {
                return BadRequest(ModelState);
            }

        }   
    }
}
