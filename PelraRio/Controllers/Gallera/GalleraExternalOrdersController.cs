/*
 * Serves a GET endpoint that returns open external orders from the weighing-system context that
 * DBAccess gives for the yard id. The date range and status filter run inside the database query.
 * The optional plate, search, sort and limit parameters then narrow the loaded list in memory,
 * each step working on the result of the one before. An empty final list yields 404 instead of an
 * empty array.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL;
using DB = PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Gallera;


[FormatFilter]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/gallera/v1/orders")]
public class GalleraExternalOrdersController : Controller
{
    #region API Methods

    [HttpGet("{yardid}", Name = "GetGalleraOrders")]
    public async Task<IActionResult> GetOrders(
        int yardid,
        [FromQuery] string regno,
        [FromQuery] DateTime startDate,
        [FromQuery] DateTime endDate,
        [FromQuery] string order,
        [FromQuery] int processed,
        [FromQuery] int limit,
        [FromQuery] string search
        )
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The context is disposed when the block ends, so all querying must finish inside it.
        using (DB.WeighingSystemContext _context = new DBAccess().GetContext(yardid))
        {
            #region Date Configuration

            // An absent date query parameter binds as DateTime.MinValue, so a missing endDate
            // becomes an open upper bound.
            if (endDate == DateTime.MinValue)
            {
                endDate = DateTime.MaxValue;
            }

            // A missing startDate falls back to a fixed early lower bound.
            if (startDate == DateTime.MinValue)
            {
                startDate = Convert.ToDateTime("1973-12-31");
            }

            #endregion

            // Null columns become empty strings or 0, so the in-memory filters below can call
            // ToLower and ToString without null checks. The Where works on this projected shape
            // and keeps only orders whose status is below HasTicket.
            var records = await _context.ExternalOrders.Select(m => new
            {
                OrderID = m.Id,
                OrderNumber = m.OrderNo == null ? string.Empty : m.OrderNo,
                RecordCreated = m.RecordCreated,
                ClientName = m.ClientName == null ? string.Empty : m.ClientName,
                ClientId = m.ClientId == null ? 0 : m.ClientId,
                DriverName = m.Vehicle.Name == null ? string.Empty : m.Vehicle.Name,
                LicensePlate = m.VehicleRegNo == null ? string.Empty : m.VehicleRegNo,
                ProjectName = m.Project.Name == null ? string.Empty : m.Project.Name,
                ProjectId = m.ProjectId == null ? 0 : m.ProjectId,
                ProductName = m.ProductName == null ? string.Empty : m.ProductName,
                ProductID = m.ProductId == null ? 0 : m.ProductId,
                Status = m.Processed
            })
                .Where(m => m.RecordCreated >= startDate && m.RecordCreated <= endDate && m.Status < DB.ExternalOrderStatus.HasTicket)
                .ToListAsync();

            var filterResult = records;

            // The plate filter is an exact, case-sensitive match, and it runs before the search so
            // that both conditions apply together.
            if (!string.IsNullOrEmpty(regno))
            {
                filterResult = records.Where(m => m.LicensePlate == regno).ToList();
            }
            // The search is a case-insensitive substring match. Ids are compared as decimal text,
            // so searching "12" also matches ClientId 312.
            if (!string.IsNullOrEmpty(search))
            {
                filterResult = filterResult.Where(m =>
                       m.LicensePlate.ToLower().Contains(search.ToLower())
                    || m.ClientName.ToLower().Contains(search.ToLower())
                    || m.ProductName.ToLower().Contains(search.ToLower())
                    || m.DriverName.ToLower().Contains(search.ToLower())
                    || m.OrderNumber.ToLower().Contains(search.ToLower())
                    || m.ProjectId.ToString().Contains(search.ToLower())
                    || m.ClientId.ToString().Contains(search.ToLower())
                    || m.ProductName.ToLower().Contains(search.ToLower())).ToList();
            }

            // Only "asc" or "desc", in any case, sorts by creation time; any other value keeps the
            // order the query returned.
            if (!string.IsNullOrEmpty(order))
            {
                switch (order.ToLower())
                {
                    case "desc":
                        filterResult = filterResult.OrderByDescending(m => m.RecordCreated).ToList();
                        break;
                    case "asc":
                        filterResult = filterResult.OrderBy(m => m.RecordCreated).ToList();
                        break;
                    default:
                        break;
                }
            }

            // Zero means no limit; for example, limit 5 with 8 matches returns the first 5 after
            // sorting.
            if (limit != 0)
            {
                filterResult = filterResult.Take(limit).ToList();
            }

            if (filterResult.Count == 0)
            {
                return NotFound();
            }
            return Ok(filterResult);
        }
    }

    #endregion


}
