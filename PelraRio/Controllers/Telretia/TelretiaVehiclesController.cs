/*
 * Serves the per-yard vehicle API: it lists, creates, updates and soft-deletes vehicle rows in the
 * weighing database of the yard named in the route. Every endpoint first calls Authorize on the
 * shared TelretiaAuthorization with the request and yard id. It then opens and disposes its own
 * context for that yard through DBAccess. Reads, updates and deletes pass their queries through
 * the auth result's FilterQuery, so rows outside the caller's rights look absent. Create and
 * update fill fixed defaults, and both fall back to a max-plus-one RefNo when the value is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Telretia;

/// <summary>
/// Every action's route begins with the yard id segment after api/telretia/v1/vehicles/, and that
/// id picks the database DBAccess connects to.
/// </summary>
[FormatFilter]
[Route("api/telretia/v1/vehicles/")]
[ApiExplorerSettings(GroupName = "TelretiaV1")]
[Produces("application/json")]
public class TelretiaVehiclesController : Controller
{
    /// <summary>
    /// Built once per controller instance from the settings-security context. It produces the auth
    /// result that later FilterQuery and SaveChanges calls receive.
    /// </summary>
    private readonly TelretiaAuthorization _authSvc;
    public TelretiaVehiclesController(iW8SettingsSecurityContext ctx)
    {
        _authSvc = new TelretiaAuthorization(ctx);
    }
    

    //Does not require authorization token.
    private bool VehicleExists(int id, int yardid)
    {
        // Opens a separate context for the yard and disposes it on return, so the check sees only
        // what is already saved in that database.
        using (var _context = new DBAccess().GetContext(yardid))
        {
            // Matches on Id alone with no RecordDeleted condition, so a soft-deleted vehicle still
            // counts as existing.
            return _context.Vehicles.Any(e => e.Id == id);
        }
    }
    /// <summary>
    /// Adds one to the highest RefNo held in this yard's database, so a highest value of 41 gives
    /// 42. An empty Vehicles table gives 1.
    /// </summary>
    private int NextRefNo(WeighingSystemContext _context) => (_context.Vehicles.Max(m => (int?)m.RefNo) ?? 0) + 1;
    
    /// <summary>
    /// Get Vehicles
    /// </summary>
    /// <response code="200">Successfully called the endpoint (not neccessarily returning a result).</response>
    [HttpGet("{yardid}", Name = "GetVehicles")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetTelretiaVehiclesQuery(int yardid, [FromQuery] string regno, [FromQuery] int limit, [FromQuery] string order, [FromQuery] string search, [FromQuery] int days)
    {
        // Read permission on the Vehicles table is requested before the model state is checked.
        // The result is kept for FilterQuery further down.
        var auth = _authSvc.Authorize(Request, yardid, typeof(Vehicles), AuthTablePermissions.Read);
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }
        using (var _context = new DBAccess().GetContext(yardid))
        {
            // SingleOrDefault yields null when there is no AppUnit row and throws if there is more
            // than one. The value is copied into every returned row.
            var unitID = _context.AppSettings.Where(ap => ap.Name == "AppUnit").Select(app => app.Value).SingleOrDefault();
            
            // The eager loads let the in-memory projection below read weights and owner after
            // ToList has closed the query.
            IQueryable<Vehicles> vehicleQuery = _context.Vehicles.Include(opt => opt.VehicleWeights).Include(opt=> opt.VehicleGroup).Include(opt=> opt.Owner);
            // An exact registration match takes priority: when regno is given, search and order
            // are ignored entirely.
            if (!String.IsNullOrEmpty(regno))
            {
                vehicleQuery = vehicleQuery.Where(m => m.RegNo == regno);
                
            }
            else
            {
                if (!string.IsNullOrEmpty(search))
                {
                    // Both sides are lower-cased, giving a case-insensitive substring match on
                    // RegNo or Name. For example, "ab" matches a RegNo of "XAB1".
                    vehicleQuery = vehicleQuery.Where(m => m.RegNo.ToLower().Contains(search.ToLower()) || m.Name.ToLower().Contains(search.ToLower()));
                }

                if (!string.IsNullOrEmpty(order))
                {
                    // Order values other than desc, asc or top leave the query in database order.
                    switch (order.ToLower())
                    {
                        case "desc":
                            vehicleQuery = vehicleQuery.OrderByDescending(m => m.RecordCreated);
                            break;
                        case "asc":
                            vehicleQuery = vehicleQuery.OrderBy(m => m.RecordCreated);
                            break;
                        case "top":
                            // The window goes back the given number of days, so days=7 counts
                            // orders from the last week. Zero falls back to 3650 days.
                            DateTime searchDate = DateTime.Now;
                            if (days != 0) searchDate = searchDate.AddDays(days * -1);
                            else searchDate = searchDate.AddDays(-10 * 365);
                        
                            //Find Most Activity Within Date Range
                            var orderQuery = _context.Orders.Where(or => or.RecordCreated >= searchDate)
                                .GroupBy(o => o.VehicleId);
                            // Orders are grouped by VehicleId, so the member named RegNo here
                            // holds the vehicle id key, ranked by order count. The ranking is
                            // materialised in memory.
                            var vehicleOrderCounts = orderQuery
                                .Select(vi => new {RegNo = vi.Key, count = vi.Count()})
                                .OrderByDescending(or => or.count).ToList();
                            // Trims the ranking to the requested size. The same limit is applied
                            // again to the vehicle query later.
                            if (limit != 0)
                            {
                                vehicleOrderCounts = vehicleOrderCounts.Take(limit).ToList();
                            }

                            // Null keys from orders without a vehicle stay in the list but can
                            // match no vehicle Id.
                            List<int?> topVehicleIds = vehicleOrderCounts.Select(i => i.RegNo).ToList();
                            // This keeps only vehicles whose Id is among the ranked ids and sorts
                            // them by their order count within the date range, busiest first.
                            vehicleQuery = vehicleQuery.Where(v => topVehicleIds.Contains(v.Id))
                                .OrderByDescending(v => _context.Orders.Count(o => o.VehicleId == v.Id && o.RecordCreated >= searchDate));
                        
                            break;
                    }
                }
            }

            // The caller's yard rights are applied to the query before it runs and before the
            // limit, so only rows the caller may read are returned and counted.
            vehicleQuery = auth.FilterQuery<Vehicles>(vehicleQuery, yardid);
            // A limit of zero means no limit. Taking after FilterQuery caps the rows the caller is
            // allowed to see, not all rows.
            if (limit != 0)
            {
                vehicleQuery = vehicleQuery.Take(limit);
            }        
            
            // ToList runs the query, and the shaping happens in memory. Null or empty RegNo and
            // Name become empty strings, and a missing owner gives an empty OwnerName. Weights are
            // ordered by TareDate text, and the yyyy-MM-dd HH:mm:ss format sorts lexically in the
            // same order as the dates.
            var ctx = vehicleQuery.ToList().Select(opt => new {
                opt.Id,
                opt.RecordCreated,
                opt.RecordDeleted,
                opt.RefNo,
                RegNo= string.IsNullOrEmpty(opt.RegNo) ? string.Empty : opt.RegNo,
                Name= string.IsNullOrEmpty(opt.Name) ? string.Empty : opt.Name,
                opt.OwnerId,
                OwnerName = opt.Owner == null ? string.Empty : opt.Owner.Name,
                unitID = unitID,
                Weights = opt.VehicleWeights.Select(vw=> new {Id = vw == null ? 0 : vw.Id, TareWeight = vw==null ? 0 : vw.TareWeight, TareDate = vw == null ? string.Empty : vw.TareDate.ToString("yyyy-MM-dd HH:mm:ss"), Remarks = vw == null ? string.Empty : vw.Remarks}).OrderByDescending(d=> d.TareDate),
            });
            
            // Returns 200 with an array, which is empty when nothing matches.
            return Ok(ctx); 
        }
    }

    
    /// <summary>
    /// Get the next available refno.
    /// </summary>
    /// <response code="200">Successfully called the endpoint (not neccessarily returning a result).</response>
    [HttpGet("{yardid}/nextrefno")]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetNextRefNo(int yardid)
    {
        var auth = _authSvc.Authorize(Request, yardid, true);
        using (var _context = new DBAccess().GetContext(yardid))
        {
            // Uses the same max-plus-one rule as NextRefNo. An empty table gives 1 here as well.
            var refno = (_context.Vehicles.Max(m => (int?)m.RefNo) ?? 0) + 1;
            // The number is returned bare, not wrapped in an object.
            return Ok(refno);
        }
    }    

    /// <summary>
    /// Create a Vehicle
    /// </summary>
    /// <returns>201 with Vehicle</returns>
    /// <response code="201">Vehicle created.</response>
    /// <response code="400">Invalid request.</response>
    /// <response code="401">Invalid authentication credentials.</response>
    /// <response code="403">User does not have permission.</response>
    [HttpPost("{yardid}")]
    [ProducesResponseType(201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public async Task<IActionResult> PostVehicles([FromRoute]int yardid, [FromBody]ModifyVehicleRequest vehicleRequest)
    {
        // Create permission on Vehicles is required for this endpoint.
        var auth = _authSvc.Authorize(Request, yardid, typeof(Vehicles), AuthTablePermissions.Create);
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }
        using (var _context = new DBAccess().GetContext(yardid))
        {
            var vehicle = new Vehicles();
            // Matching fields are copied from the request first. The assignments below then
            // overwrite the audit, retare and flag fields whatever the request held.
            EntityPatch.CopyLikeFields(vehicle, vehicleRequest);
            vehicle.RecordCreated = DateTime.UtcNow;
            vehicle.RecordDeleted = false;
            vehicle.RecordEdited = DateTime.UtcNow;
            vehicle.IsTrailer = false;
            vehicle.Make = string.Empty;
            vehicle.InOrOut = false;
            vehicle.UseSubRecords = false;
            vehicle.UseRetareSchedule = false;
            vehicle.RetareMonday = false;
            vehicle.RetareTuesday = false;
            vehicle.RetareWednesday = false;
            vehicle.RetareThursday = false;
            vehicle.RetareFriday = false;
            vehicle.RetareSaturday = false;
            vehicle.RetareSunday = false;
            // New vehicles always start in group 1 and company 1, whatever the request carried.
            vehicle.VehicleGroupId = 1;
            vehicle.CompanyId = 1;
            // Only a RefNo of zero after the copy triggers NextRefNo. If the highest saved RefNo
            // is 41, the new vehicle gets 42.
            vehicle.RefNo = vehicle.RefNo == 0 ? NextRefNo(_context) : vehicle.RefNo;
            

            _context.Vehicles.Add(vehicle);
            _context.SaveChanges(auth, yardid);
            await _context.SaveChangesAsync();
            
            // Responds 201 with the entity itself as the body.
            return StatusCode(201, vehicle); 
        }
    }  
    
    /// <summary>
    ///     Update an existing vehicle.
    /// </summary>
    /// <remarks>Also returns full entity.</remarks>
    /// <returns>Full vehicle.</returns>
    [HttpPut("{yardid}/")]
    [ProducesResponseType(201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public async Task<IActionResult> PutVehicle([FromRoute]int yardid, [FromBody]ModifyVehicleRequest vehicleRequest)
    {
        // Write permission on Vehicles is required for this endpoint.
        var auth = _authSvc.Authorize(Request, yardid, typeof(Vehicles), AuthTablePermissions.Write);
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // A yard id of zero is rejected before any context is opened.
        if(yardid == 0)
        {
            return BadRequest();
        }

        using (var _context = new DBAccess().GetContext(yardid))
        {
            // Looking up through FilterQuery means a vehicle outside the caller's rights gives the
            // same 404 as an unknown id.
            Vehicles vehicle = auth.FilterQuery<Vehicles>(_context.Vehicles, yardid).FirstOrDefault(m => m.Id == vehicleRequest.Id);

            if (vehicle == null)
            {
                return NotFound(new ErrorResultView("Entity Not Found", $"Vehicle with id {vehicleRequest.Id} does not exist", null));
            }

            // Each listed field is overwritten from the request, so a field the client leaves out
            // becomes null or its default rather than keeping the stored value.
            vehicle.RefNo = vehicleRequest.RefNo;
            vehicle.RegNo = vehicleRequest.RegNo;
            vehicle.Name = vehicleRequest.Name;
            vehicle.Email = vehicleRequest.Email;
            // A CompanyId of zero falls back to 1, and a null VehicleGroupId also falls back to 1.
            vehicle.CompanyId = vehicleRequest.CompanyId == 0 ? 1 : vehicleRequest.CompanyId;
            vehicle.VehicleGroupId = vehicleRequest.VehicleGroupId ?? 1;
            vehicle.OwnerId = vehicleRequest.OwnerId;
            vehicle.OwnerText = vehicleRequest.OwnerText;
            vehicle.DriverText = vehicleRequest.DriverText;
            // Nullable request flags fall back to false here and in the retare settings below.
            vehicle.InOrOut = vehicleRequest.InOrOut ?? false;
            vehicle.LastSubRecEdit = vehicleRequest.LastSubRecEdit;
            vehicle.LastBackup = vehicleRequest.LastBackup;
            vehicle.ValidFromDate = vehicleRequest.ValidFromDate;
            vehicle.ValidToDate = vehicleRequest.ValidToDate;
            vehicle.ValidFromTime = vehicleRequest.ValidFromTime;
            vehicle.ValidToTime = vehicleRequest.ValidToTime;
            vehicle.ValidDays = vehicleRequest.ValidDays;
            vehicle.Year = vehicleRequest.Year;
            vehicle.Make = vehicleRequest.Make;
            vehicle.Model = vehicleRequest.Model;
            vehicle.Color = vehicleRequest.Color;
            vehicle.State = vehicleRequest.State;
            vehicle.Remarks = vehicleRequest.Remarks;
            // Clearing RecordDeleted means that an update to a soft-deleted vehicle restores it.
            vehicle.RecordDeleted = false;
            vehicle.RecordEdited = DateTime.Now;
            vehicle.IsTrailer = false;
            vehicle.UseSubRecords = vehicleRequest.UseSubRecords ?? false;
            vehicle.UseRetareSchedule = vehicleRequest.UseRetareSchedule ?? false;
            vehicle.RetareMonday = vehicleRequest.RetareMonday ?? false;
            vehicle.RetareTuesday = vehicleRequest.RetareTuesday ?? false;
            vehicle.RetareWednesday = vehicleRequest.RetareWednesday ?? false;
            vehicle.RetareThursday = vehicleRequest.RetareThursday ?? false;
            vehicle.RetareFriday = vehicleRequest.RetareFriday ?? false;
            vehicle.RetareSaturday = vehicleRequest.RetareSaturday ?? false;
            vehicle.RetareSunday = vehicleRequest.RetareSunday ?? false;
            // This checks the RefNo just copied from the request. For example, sending 0 while the
            // highest RefNo is 7 stores 8.
            vehicle.RefNo = vehicle.RefNo == 0 ? NextRefNo(_context) : vehicle.RefNo;
            
            // The vehicle came from this context's query, so it is tracked and its changes are
            // saved without an explicit Update call.
            _context.SaveChanges(auth, yardid);
            // A successful update also answers 201, with the full entity as the body.
            return StatusCode(201, vehicle);
        }
    }    
    
    /// <summary>
    /// Delete Vehicle with given id.
    /// </summary>
    [HttpDelete("{yardid}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public async Task<IActionResult> Delete(int yardid, [FromBody] VehicleSlimView vehicle)
    {
        // Delete permission is requested. There is no model-state check, only the yard id test
        // below.
        AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(Vehicles), AuthTablePermissions.Delete);
        if (yardid == 0)
        {
            return BadRequest();
        }

        using (var _context = new DBAccess().GetContext(yardid))
        {
            // SingleOrDefaultAsync throws if more than one visible row has the id. Rows outside
            // the caller's rights give 404.
            var model = await authResult.FilterQuery<Vehicles>(_context.Vehicles, yardid).SingleOrDefaultAsync(m => m.Id == vehicle.Id);
            if (model == null)
            {
                return NotFound();
            }

            // The row stays in the table. The list endpoint does not filter on this flag and
            // returns it in each row.
            model.RecordDeleted = true;
            // Update marks every column of the tracked entity as modified, not just the flag.
            _context.Vehicles.Update(model);
            _context.SaveChanges(authResult, yardid);
            // Responds 200 with the flagged entity.
            return Ok(model);
        }
    }    
}
