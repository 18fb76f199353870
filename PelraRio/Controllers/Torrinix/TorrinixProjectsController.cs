/*
 * Exposes project records for a yard over HTTP: listing with date, client or vehicle-registration
 * filters, the next reference number, and update, create and soft-delete. Every action opens its
 * own database context through DBAccess for the yardid in the route and disposes it before
 * returning, so no state is shared between requests. Listing flattens each project with its
 * client, hauler, product, price list and a base unit price into an anonymous shape. Writes force
 * several project flags to false and keep creation data from the stored row, and deletion only
 * sets RecordDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL;
using PelraRio.Classes;
using PelraRio.Common.Enums.Pricing;

namespace PelraRio.Controllers.Torrinix
{
    /// <summary>
    /// Routes are rooted at api/torrinix/v1/projects and every action takes the yard id as the
    /// first route segment, which selects the database context.
    /// </summary>
    [FormatFilter]
    [Route("api/torrinix/v1/projects")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TorrinixProjectsController : Controller
    {
        /// <summary>
        /// Holds no fields; each action builds its context from the yard id instead of receiving
        /// one.
        /// </summary>
        public TorrinixProjectsController()
        {
        }

        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetProjects(int yardid, [FromQuery] int clientid, [FromQuery] string regno, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] DateTime editedDate)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Absent DateTime query values bind as DateTime.MinValue, so an omitted endDate
                // becomes DateTime.MaxValue and leaves the upper bound open.
                if (endDate == DateTime.MinValue)
                    endDate = DateTime.MaxValue;
                if (startDate == DateTime.MinValue)
                    startDate = Convert.ToDateTime("1973-12-31");

                // SingleOrDefault throws if more than one PaymentType row exists for department 1,
                // and yields null if there is none.
                string sPaymentType = _context.AppSettings.Where(ap => ap.Name == "PaymentType" && ap.DepartmentId == 1).Select(app => app.Value).SingleOrDefault();
                string paymentype = "None";
                // A null setting or any value outside "0" to "3" keeps the default "None"; for
                // example "2" gives "Check". Only the client-filtered query uses this value.
                switch (sPaymentType)
                {
                    case "0":
                        paymentype = "None";
                        break;
                    case "1":
                        paymentype = "Cash";
                        break;
                    case "2":
                        paymentype = "Check";
                        break;
                    case "3":
                        paymentype = "Credit";
                        break;
                }
                if (editedDate == DateTime.MinValue)
                    editedDate = Convert.ToDateTime("1973-12-31");
                // Runs on every call, even when a regno or clientid filter later returns a
                // different list. Rows must be undeleted, created within the start/end range, and
                // edited on or after editedDate.
                var result = await _context.Projects
                                    .Where(m => m.RecordCreated >= startDate && m.RecordCreated <= endDate && m.RecordDeleted == false && m.RecordEdited >= editedDate)
                                    .Select(m => new
                                    {
                                        m.Id,
                                        RecordCreated = m.RecordCreated.ToUniversalTime(),
                                        RecordEdited = m.RecordEdited.ToUniversalTime(),
                                        RecordDeleted = m.RecordDeleted,
                                        m.Name,
                                        address = m.Address1,
                                        city = m.PostOffice,
                                        state = m.State,
                                        postcode = m.PostCodes.PostCode,
                                        m.ClientId,
                                        client_name = m.Client.Name,
                                        haulerId = m.ProjectHaulierId,
                                        hauler_name = m.ProjectHaulier.Name,
                                        m.ProductId,
                                        product_name = m.Product.Name,
                                        m.OrderedQuantity,
                                        ProjectType = (m.ProjectType == null) ? string.Empty : m.ProjectType.Name,
                                        ProductUnitPrice = APILibrary.ProductBasePrice(m.ClientId, m.Id, 1, DateTime.Now, m.ProductId, yardid),
                                        UnitPriceUnit = m.Product.Unit.Symbol,
                                        PaymentType = string.Empty,
                                        PriceListID = (m.PriceList == null) ? string.Empty : Convert.ToString(m.PriceList.Id),
                                        PriceListName = (m.PriceList == null) ? string.Empty : m.PriceList.Name.ToString(),
                                    })
                                    .ToListAsync();

                if (!string.IsNullOrEmpty(regno))
                {
                    // Only vehicles with an owner are kept, so a registration that matches
                    // ownerless vehicles still ends in NotFound.
                    var vehicleparent = _context.Vehicles.Select(m => new
                    {
                        m.OwnerId,
                        m.RegNo
                    }).Where(m => m.RegNo == regno && m.OwnerId != null);
                    if (vehicleparent.Count() == 0)
                    {
                        return NotFound();
                    }
                    // The registration overrides any clientid passed in. When several vehicles
                    // share the registration, the first returned row's owner is used.
                    clientid = Convert.ToInt32(vehicleparent.ToList()[0].OwnerId);
                    // Same projection as the default query, filtered by the owner's client id and
                    // the created range. No editedDate condition is applied here, and PaymentType
                    // stays empty.
                    var resultFilterByRegno = await _context.Projects
                                    .Where(m => m.ClientId == clientid && m.RecordDeleted == false && m.RecordCreated >= startDate && m.RecordCreated <= endDate)
                                    .Select(m => new
                                    {
                                        m.Id,
                                        RecordCreated = m.RecordCreated.ToUniversalTime(),
                                        RecordEdited = m.RecordEdited.ToUniversalTime(),
                                        RecordDeleted = m.RecordDeleted,
                                        m.Name,
                                        address = m.Address1,
                                        city = m.PostOffice,
                                        state = m.State,
                                        postcode = m.PostCodes.PostCode,
                                        m.ClientId,
                                        client_name = m.Client.Name,
                                        haulerId = m.ProjectHaulierId,
                                        hauler_name = m.ProjectHaulier.Name,
                                        m.ProductId,
                                        product_name = m.Product.Name,
                                        m.OrderedQuantity,
                                        ProjectType = (m.ProjectType == null) ? string.Empty : m.ProjectType.Name,
                                        ProductUnitPrice = APILibrary.ProductBasePrice(m.ClientId, m.Id, 1, DateTime.Now, m.ProductId, yardid),
                                        UnitPriceUnit = m.Product.Unit.Symbol,
                                        PaymentType = string.Empty,
                                        PriceListID = (m.PriceList == null) ? string.Empty : Convert.ToString(m.PriceList.Id),
                                        PriceListName = (m.PriceList == null) ? string.Empty : m.PriceList.Name.ToString(),
                                    })
                                    .ToListAsync();
                    // ToListAsync yields an empty list when nothing matches, so the client
                    // receives an empty array with 200 rather than 404.
                    if (resultFilterByRegno == null)
                    {
                        return NotFound();
                    }
                    return Ok(resultFilterByRegno);
                }
                else if (clientid != 0)
                {
                    var resultFilterByClient = await _context.Projects
                                    .Where(m => m.ClientId == clientid && m.RecordDeleted == false && m.RecordCreated >= startDate && m.RecordCreated <= endDate)
                                    .Select(m => new
                                    {
                                        m.Id,
                                        RecordCreated = m.RecordCreated.ToUniversalTime(),
                                        RecordEdited = m.RecordEdited.ToUniversalTime(),
                                        RecordDeleted = m.RecordDeleted,
                                        m.Name,
                                        address = m.Address1,
                                        city = m.PostOffice,
                                        state = m.State,
                                        postcode = m.PostCodes.PostCode,
                                        m.ClientId,
                                        client_name = m.Client.Name,
                                        haulerId = m.ProjectHaulierId,
                                        hauler_name = m.ProjectHaulier.Name,
                                        m.ProductId,
                                        product_name = m.Product.Name,
                                        m.OrderedQuantity,
                                        ProjectType = (m.ProjectType == null) ? string.Empty : m.ProjectType.Name,
                                        ProductUnitPrice = APILibrary.ProductBasePrice(m.ClientId, m.Id, 1, DateTime.Now, m.ProductId, yardid),
                                        UnitPriceUnit = m.Product.Unit.Symbol,
                                        PaymentType = ((m.Client.PayMethod == null) ? paymentype : m.Client.PayMethod.ToString()),
                                        PriceListID = (m.PriceList == null) ? string.Empty : Convert.ToString(m.PriceList.Id),
                                        PriceListName = (m.PriceList == null) ? string.Empty : m.PriceList.Name.ToString(),
                                    })
                                    .ToListAsync();
                    if (resultFilterByClient == null)
                    {
                        return NotFound();
                    }
                    return Ok(resultFilterByClient);
                }

                if(result == null)
                {
                    return NotFound();
                }
                                
                return Ok(result);
            }
        }

        /// <summary>
        /// Returns 0 when no unit id is given. Mass-category units are rescaled by dividing by the
        /// unit's BaseFactor and multiplying by the BaseFactor of the unit named in the AppUnit
        /// setting. For example, price 50, unit factor 1000 and app factor 1 give 0.05. Units of
        /// other categories return the price unchanged.
        /// </summary>
        private decimal? PriceToDefaultMU(decimal unitPrice, int? ID, int yardid)
        {
            if (!ID.HasValue)
            {
                return 0;
            }

            using (var context = new DBAccess().GetContext(yardid))
            {
                string UnitID = context.AppSettings.Where(ap => ap.Name == "AppUnit").Select(app => app.Value).SingleOrDefault();
                // Convert.ToInt32 on a null AppUnit setting yields 0, so a missing setting looks
                // up unit id 0 and normally leaves appUnitFactor null.
                decimal? appUnitFactor =  context.Units.Where(ap => ap.Id == Convert.ToInt32(UnitID)).Select(app => app.BaseFactor).SingleOrDefault();
                decimal? unitFactor =  context.Units.Where(ap => ap.Id == Convert.ToInt32(ID)).Select(app => app.BaseFactor).SingleOrDefault();
                int? unitCategory =  context.Units.Where(ap => ap.Id == Convert.ToInt32(ID)).Select(app => app.Category).SingleOrDefault();
                // The HasValue test keeps a missing category, which GetValueOrDefault turns into
                // 0, from matching Mass. The non-short-circuit & evaluates both sides.
                if (unitCategory.GetValueOrDefault() == (int)UnitCategory.Mass & unitCategory.HasValue)
                {
                    // A null unitFactor makes converted null, which returns null below. A
                    // BaseFactor of exactly 0 raises a DivideByZeroException instead.
                    decimal? converted = unitPrice / unitFactor;
                    if (!(converted.HasValue & appUnitFactor.HasValue))
                    {
                        return null;
                    }
                    else
                        return converted.GetValueOrDefault() * appUnitFactor.GetValueOrDefault();
                }
            }
                       
            return unitPrice;
        }

        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            using (var context = new DBAccess().GetContext(yardid))
            {
                // Takes the highest RefNo plus one. With stored RefNos 3 and 7 this returns 8, and
                // with no projects the null from LastOrDefault becomes 1. Two concurrent callers
                // can receive the same number, since nothing is reserved.
                return context.Projects.OrderBy(p => p.RefNo).Select(p => (int?)(p.RefNo + 1)).LastOrDefault() ?? 1;
            }
        }

        [HttpPut("{yardid}/{id}")]
        public async Task<IActionResult> PutProjects([FromRoute] int yardid, [FromRoute] int id, [FromBody] Projects projects)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The route id always wins over any Id in the body, and it is used both to locate the
            // stored row and in the response.
            projects.Id = id;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Reads the current row without tracking it, so the incoming object can be
                // attached afterwards without a tracking conflict.
                var values = _context.Entry(projects).GetDatabaseValues();
                Projects databaseEntity = null;

                // When no row exists these copies are skipped, and the later save updates zero
                // rows, which EF Core reports as a concurrency exception.
                if (values != null)
                {
                    databaseEntity = (Projects)values.ToObject();
                    // RecordVersion and RecordCreated come from the stored row so the client
                    // cannot overwrite them. Editing also clears RecordDeleted, restoring a
                    // soft-deleted project.
                    projects.RecordVersion = databaseEntity.RecordVersion;
                    projects.RecordCreated = databaseEntity.RecordCreated;
                    projects.RecordDeleted = false;
                    projects.RecordEdited = DateTime.Now;
                    projects.IncludeTransport = false;
                    projects.IsGeneric = false;
                    projects.AutoAddScheduledProducts = false;
                }

                // Excluding these properties keeps them out of the generated UPDATE even though
                // the entity as a whole is marked Modified on the next line.
                _context.Entry(projects).Property(x => x.RecordCreated).IsModified = false;
                _context.Entry(projects).Property(x => x.RecordVersion).IsModified = false;
                _context.Entry(projects).Property(x => x.Id).IsModified = false;
                _context.Entry(projects).State = EntityState.Modified;

                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A failed save for a missing row becomes 404. Any other concurrency failure
                    // is rethrown to the caller.
                    if (!ProjectExists(id, yardid))
                    {
                        return NotFound();
                    }
                    throw;
                }
            }
            // The location points at the GetProjects route with yardid and id, so id is carried as
            // an extra query value rather than a route segment.
            return CreatedAtAction("GetProjects", new { yardid, id = projects.Id }, projects);
        }

        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostProjects(int yardid, [FromBody] Projects project)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // New projects get the same three flags forced to false as updates do, regardless
                // of the request body.
                project.IncludeTransport = false;
                project.IsGeneric = false;
                project.AutoAddScheduledProducts = false;
                _context.Projects.Add(project);
                // Saving fills in project.Id, which the created response then reports.
                await _context.SaveChangesAsync();
            }

            return CreatedAtAction("GetProjects", new { yardid, id = project.Id }, project);
        }

        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> DeleteProject([FromRoute] int yardid, [FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Soft-deleted projects are still found here, so deleting again succeeds and
                // returns the row.
                Projects project = await _context.Projects.SingleOrDefaultAsync(m => m.Id == id);

                if (project == null)
                {
                    return NotFound();
                }

                // The row is kept and only flagged. The listing queries exclude it by
                // RecordDeleted, while GetNextRefNo still counts its RefNo.
                project.RecordDeleted = true;
                _context.Projects.Update(project);
                await _context.SaveChangesAsync();

                return Ok(project);
            }
        }

        /// <summary>
        /// Uses a fresh context because the caller's context may still hold the failed tracked
        /// entity. Soft-deleted rows count as existing.
        /// </summary>
        private bool ProjectExists(int id, int yardid)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                return _context.Projects.Any(e => e.Id == id);
            }
        }
    }
}
