/*
 * Returns a read-only client list from one yard's database, narrowed by client id, a
 * case-insensitive name search, an ordering mode and a row limit. The yard id picks the database
 * context, which is disposed when the request ends. Filters run in a fixed order (id, search,
 * ordering, limit), and an empty result gives 404 rather than an empty list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Gallera
{
    [FormatFilter]
    [Route("api/gallera/v1/clients")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GalleraClientsController : Controller
    {
        public GalleraClientsController()
        {
        }

        [HttpGet("{yardid}")]
        [Route("query")]
        public async Task<IActionResult> GetGalleraClientsQuery(
            int yardid,
            [FromQuery] int clientid,
            [FromQuery] int limit,
            [FromQuery] string order,
            [FromQuery] string search,
            [FromQuery] int days)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            using var ctx = new DBAccess().GetContext(yardid);

            // The list is loaded before any filtering, so the id, search and ordering steps all
            // run in memory on every non-deleted client.
            var clients = await ctx.Clients.Where(m => m.RecordDeleted == false)
                       .Select(m => new
                       {
                           id = m.Id,
                           m.RecordCreated,
                           m.RecordDeleted,
                           m.Name
                       })
                       .ToListAsync();

            if (clientid != 0)
            {
                clients = clients.Where(m => m.id == clientid).ToList();
            }
            if (!string.IsNullOrEmpty(search))
            {
                // This is a substring test on lower-cased text, so "ann" matches "Joanne".
                clients = clients.Where(m => m.Name.ToLower().Contains(search.ToLower())).ToList();
            }

            if (!string.IsNullOrEmpty(order))
            {
                // Any other order value leaves the list in the order the query returned it.
                switch (order.ToLower())
                {
                    case ("desc"):
                        clients = clients.OrderByDescending(m => m.RecordCreated).ToList(); break;
                    case ("asc"):
                        clients = clients.OrderBy(m => m.RecordCreated).ToList(); break;
                    case ("top"):
                        // The window uses local time. With days = 7, only orders from the last
                        // seven days count, and days = 0 widens the window to 3650 days.
                        var searchDate = DateTime.Now;
                        if (days != 0)
                        {
                            searchDate = searchDate.AddDays(days * -1);
                        }
                        else
                        {
                            searchDate = searchDate.AddDays(-3650);
                        }
                        // Order counts are grouped by client id, with the most orders first.
                        var clientIds = ctx.Orders.Where(or => or.RecordCreated >= searchDate)
                            .GroupBy(o => o.ClientId)
                            .Select(ci => new { ID = ci.Key, count = ci.Count() })
                            .OrderByDescending(or => or.count).ToList();
                        if (limit != 0)
                        {
                            clientIds = clientIds.Take(limit).ToList();
                        }
                        var temp = clientIds.Select(i => i.ID).ToList();
                        // Only ranked clients are kept, sorted by rank, so clients with no orders
                        // in the window drop out.
                        clients = clients.Where(v => temp.Contains(v.id)).OrderBy(v => temp.IndexOf(v.id)).ToList();
                        break;
                }
            }
            // For "top", the limit is applied twice: first to the ranked ids, then to the matched
            // clients.
            if (limit != 0)
            {
                clients = clients.Take(limit).ToList();
            }

            if (clients.Count() == 0)
                return NotFound();

            return Ok(clients);
        }
    }
}
