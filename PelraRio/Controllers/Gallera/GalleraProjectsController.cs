/*
 * Serves a yard's project list over HTTP. GetProjects opens a database context chosen by yardid
 * and loads undeleted projects created within a date window, as flat rows with client, product and
 * postcode names. It then narrows the rows by client (given directly or found through a vehicle
 * registration), by a name search, by an ordering mode and by a row limit. The date window, client
 * filter and soft-delete check run in the database, while search, ordering and limit run in memory
 * on the loaded list. The context is created for each request and disposed in a finally block.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Data;

namespace PelraRio.Controllers.Gallera
{

    /// <summary>
    /// FormatFilter lets the response format come from a format route value or query string entry,
    /// and the route is left out of API explorer output.
    /// </summary>
    [FormatFilter]
    [Route("api/gallera/v1/projects")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GalleraProjectsController : Controller
    {

        public GalleraProjectsController()
        {
        }

        // GET: api/gallera/v1/projects/{yardid}
        /// <summary>        
        /// This endpoint is used to get the projects of a yard.        
        /// </summary>
        /// <returns></returns>
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetProjects(int yardid,
        [FromQuery] int clientid,
        [FromQuery] string regno,
            [FromQuery] DateTime startDate,
        [FromQuery] DateTime endDate,
        [FromQuery] int limit,
        [FromQuery] string order,
        [FromQuery] string search,
        [FromQuery] int days)
        {


            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The context is picked by yardid and disposed in the finally block below, so it is
            // also released on the early NotFound return.
            var _context = new DBAccess().GetContext(yardid);



            try
            {
                // Query dates that are not supplied bind as DateTime.MinValue, so a missing end
                // date is widened to the maximum and a missing start date is replaced by a fixed
                // floor.
                if (endDate == DateTime.MinValue)
                    endDate = DateTime.MaxValue;
                if (startDate == DateTime.MinValue)
                    startDate = Convert.ToDateTime("1973-12-31");


                // This load has no client filter and is replaced below when a registration or a
                // nonzero clientid is supplied.
                var records = await _context.Projects.Select(m => new
                {
                    m.Id,
                    m.RecordCreated,
                    m.RecordDeleted,
                    m.Name,
                    address = m.Address1,
                    city = m.PostOffice,
                    state = m.State,
                    postcode = m.PostCodes.PostCode,
                    m.ClientId,
                    client_name = m.Client.Name,
                    m.ProductId,
                    product_name = m.Product.Name,
                    m.OrderedQuantity

                }).Where(m => m.RecordCreated >= startDate && m.RecordCreated <= endDate && m.RecordDeleted == false).ToListAsync();

                if (!string.IsNullOrEmpty(regno))
                {
                    // Vehicles with a null OwnerId are excluded, so an unknown or unowned
                    // registration returns 404 before any project filtering.
                    var vehicle = _context.Vehicles.Select(m => new { m.OwnerId, m.RegNo }).Where(m => m.RegNo == regno && m.OwnerId != null);
                    if (vehicle.Count() == 0)
                    {
                        return NotFound();
                    }

                    // The owner of the first matching vehicle replaces any clientid from the
                    // query; for example, regno plus clientid=5 filters by the vehicle's owner,
                    // not by 5.
                    clientid = Convert.ToInt32(vehicle.ToList()[0].OwnerId);
                    records = await _context.Projects
                       .Select(m => new
                       {
                           m.Id,
                           m.RecordCreated,
                           m.RecordDeleted,
                           m.Name,
                           address = m.Address1,
                           city = m.PostOffice,
                           state = m.State,
                           postcode = m.PostCodes.PostCode,
                           m.ClientId,
                           client_name = m.Client.Name,
                           m.ProductId,
                           product_name = m.Product.Name,
                           m.OrderedQuantity
                       }).Where(m => m.ClientId == clientid && m.RecordCreated >= startDate && m.RecordCreated <= endDate && m.RecordDeleted == false
                       ).ToListAsync();
                }
                else if (clientid != 0)
                {
                    // A nonzero clientid is used only when no registration was given; 0 leaves
                    // projects of all clients in the list.
                    records = await _context.Projects.Select(m => new
                    {
                        m.Id,
                        m.RecordCreated,
                        m.RecordDeleted,
                        m.Name,
                        address = m.Address1,
                        city = m.PostOffice,
                        state = m.State,
                        postcode = m.PostCodes.PostCode,
                        m.ClientId,
                        client_name = m.Client.Name,
                        m.ProductId,
                        product_name = m.Product.Name,
                        m.OrderedQuantity

                    }).Where(m => m.ClientId == clientid && m.RecordCreated >= startDate && m.RecordCreated <= endDate && m.RecordDeleted == false).ToListAsync();
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // This is a case-insensitive substring match on the project name, run on the
                    // already loaded rows.
                    records = records.Where(m => m.Name.ToLower().Contains(search.ToLower())).ToList();
                }

                if (!string.IsNullOrEmpty(order))
                {
                    // An order value other than desc, asc or top leaves the rows in the order the
                    // database returned them.
                    switch (order.ToLower())
                    {
                        case "desc":
                            records = records.OrderByDescending(m => m.RecordCreated).ToList();
                            break;
                        case "asc":
                            records = records.OrderBy(m => m.RecordCreated).ToList();
                            break;
                        case "top":
                            // The top mode ranks projects by how many orders they received since a
                            // cutoff, which is days before now, or 3650 days before now when days
                            // is 0.
                            var searchDate = DateTime.Now;
                            if (days == 0)
                            {
                                searchDate = searchDate.AddDays(-3650);
                            }
                            else
                            {
                                searchDate = searchDate.AddDays(days * -1);
                            }
                            // Orders are grouped by ProjectId and counted, highest count first,
                            // and the ranked list is cut to limit before it is matched to
                            // projects.
                            var orders = _context.Orders.Where(or => or.RecordCreated >= searchDate).GroupBy(o => o.ProjectId).Select(pi => new { ID = pi.Key, count = pi.Count() }).OrderByDescending(or => or.count).ToList();
                            if (limit != 0)
                            {
                                orders = orders.Take(limit).ToList();
                            }
                            var temp = orders.Select(i => i.ID).ToList();
                            // Only projects with orders in the window are kept, sorted by their
                            // position in temp; for example, temp [7, 3] puts project 7 first and
                            // drops projects with no orders.
                            records = records.Where(v => temp.Contains(v.Id)).OrderBy(v => temp.IndexOf(v.Id)).ToList();
                            break;
                    }
                }
                // The limit applies after every ordering mode, and 0 means no limit.
                if (limit != 0)
                {
                    records = records.Take(limit).ToList();
                }

                if (records == null)
                {
                    return NotFound();
                }
                return Ok(records);
            }
            finally
            {
                // The finally block runs on every return path, including the 404 responses.
                _context?.Dispose();
            }
         }
    
         
    }
}
