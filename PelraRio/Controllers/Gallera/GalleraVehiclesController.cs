/*
 * Serves a yard's vehicles as a list, with each vehicle left-joined to its weight records so that
 * a vehicle with no weights still appears once, with zero tare and empty tare fields. The joined
 * rows are read from the yard's database context and soft-deleted vehicles are dropped. The rows
 * are then filtered, ordered and trimmed in memory according to the query string. The "top" order
 * ranks vehicles by how many orders they had in a recent window, while the other orders sort by
 * creation time. An empty result answers 404, and the context is disposed on every path.
 */
using PelraRio.Common;
using PelraRio.ErrorHandling;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PelraRio.Common.Helpers;
using System.Linq.Expressions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Gallera
{
    [Route("api/gallera/v1/vehicles/")]

    [ApiExplorerSettings(IgnoreApi = true)]
    [FormatFilter]
    public class GalleraVehiclesController : Controller
    {
        /// <summary>
        /// All query parameters are optional. limit and days fall back to 0 when absent, and a
        /// value that cannot bind as an int makes ModelState invalid, which answers 400.
        /// </summary>
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetGalleraVehiclesQuery(int yardid, [FromQuery] string regno, [FromQuery] int limit, [FromQuery] string order, [FromQuery] string search, [FromQuery] int days)
        {

            if (ModelState.IsValid == false)
                return BadRequest(ModelState);

            var _context = new DBAccess().GetContext(yardid);
            try
            {
                // A vehicle with several weight records yields one row per record, so the same Id
                // can repeat, and later limits count these rows rather than vehicles. The query
                // runs once at ToList, and every filter below works on the in-memory list.
                var vehicleRows = _context.Vehicles.GroupJoin(_context.VehicleWeights, v => v.Id, vw => vw.VehicleId,
                              (v, vvw) => new
                              {
                                  v = v,
                                  vvw = vvw
                              }
                              ).SelectMany(
                              x => x.vvw.DefaultIfEmpty(),
                              (x, y) => new
                              {
                                  x.v.Id,
                                  x.v.RecordCreated,
                                  x.v.RecordDeleted,
                                  RegNo = x.v.RegNo == null ? string.Empty : x.v.RegNo,
                                  Name = x.v.Name == null ? string.Empty : x.v.Name,
                                  x.v.OwnerId,
                                  TareWeight = y == null ? 0 : y.TareWeight,
                                  TareDate = y == null ? string.Empty : y.TareDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                  Remarks = y == null ? string.Empty : y.Remarks,
                                  UnitID = _context.AppSettings.Where(ap => ap.Name == "AppUnit").Select(app => app.Value).SingleOrDefault()
                              }
                              ).Where(v => v.RecordDeleted == false).ToList();

                if (!string.IsNullOrEmpty(regno))
                {
                    // This is an exact, case-sensitive match, unlike the search filter below.
                    vehicleRows = vehicleRows.Where(m => m.RegNo == regno).ToList();
                }
                if (!string.IsNullOrEmpty(search))
                {
                    vehicleRows = vehicleRows.Where(m => m.RegNo.ToLower().Contains(search.ToLower()) || m.Name.ToLower().Contains(search.ToLower())).ToList();
                }
                if (!string.IsNullOrEmpty(order))
                {
                    // Values other than desc, asc and top leave the rows in join order.
                    switch (order.ToLower())
                    {
                        case "desc":
                            vehicleRows = vehicleRows.OrderByDescending(m => m.RecordCreated).ToList();
                            break;
                        case "asc":
                            vehicleRows = vehicleRows.OrderBy(m => m.RecordCreated).ToList();
                            break;
                        case "top":
                            // For example, days=7 counts orders from the last seven days, and
                            // days=0 widens the window to 3650 days.
                            DateTime searchDate = DateTime.Now;
                            if (days != 0)
                                searchDate = searchDate.AddDays(days * -1);
                            else
                                searchDate = searchDate.AddDays(-3650);
                            var orders = _context.Orders.Where(or => or.RecordCreated >= searchDate).GroupBy(o => o.VehicleId);
                            var tops = orders.Select(vi => new { RegNo = vi.Key, count = vi.Count() }).OrderByDescending(or => or.count).ToList();
                            // A limit of 0 means no limit. The limit counts vehicles here, and is
                            // not applied again below to the joined rows.
                            if (limit != 0)
                                tops = tops.Take(limit).ToList();
                            var topVehicleIds = tops.Select(i => i.RegNo).ToList();
                            // The group key is the order's VehicleId and is matched against the
                            // vehicle Id. The rows are ranked by their vehicle's order count.
                            vehicleRows = vehicleRows.Where(v => topVehicleIds.Contains(v.Id)).OrderBy(v => topVehicleIds.IndexOf(v.Id)).ToList();
                            break;
                    }
                }
                // A null order still takes this branch, because the null-conditional comparison is
                // true.
                if (limit != 0 && order?.ToLower() != "top")
                {
                    vehicleRows = vehicleRows.Take(limit).ToList();
                }
                if (vehicleRows.Count() == 0)
                    return NotFound();

                return Ok(vehicleRows);
            }
            finally
            {
                // This runs on every return path, including the 404 and any exception thrown by
                // the queries.
                _context?.Dispose();
            }



        }
    }
}
