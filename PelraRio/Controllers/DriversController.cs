/*
 * An ASP.NET Core controller that serves a company's drivers, with the company id taken from the
 * route. Reads, updates and patches find a driver only through its driver-location link rows, so a
 * driver is visible under a company only when it is linked to one of that company's locations.
 * Creating a driver also writes its location and vehicle link rows. Those vehicles come either
 * from the request, each checked against its location's weighing-system database, or from a
 * registration-number search across locations. Both helpers run one task per location and join the
 * results before the driver is saved through the shared settings-security context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelraRio.Controllers;

[FormatFilter]
[Route("api/{companyId}/drivers")]
[ApiExplorerSettings(GroupName = "TelretiaMobile")]
public class DriversController : Controller
{
    /// <summary>
    /// Shared by every action for drivers, locations and link rows; it is also passed to the
    /// authorization handler and, in validateVehicleRequests, to DBAccess.
    /// </summary>
    private readonly iW8SettingsSecurityContext _context;

    public DriversController(iW8SettingsSecurityContext context)
    {
        _context = context;
    }

    [HttpGet("{id:int}")]
    [ProducesResponseType(typeof(DriversView), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetIW8Drivers([FromRoute] int companyId, [FromRoute] int id)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // A driver may have several link rows in the same company, and any of them carries the
        // same Driver, so the first match is enough; no match (wrong id or other company) gives
        // 404.
        var driver = _context.IW8DriverLocations
            .Include(opt => opt.Location)
            .Include(opt => opt.Driver)
            .FirstOrDefault(opt => opt.DriverId == id && opt.Location.CompanyId == companyId);

        if (driver == null)
        {
            return NotFound();
        }

        return Ok(new DriversView(driver.Driver));
    }

    /// <summary>
    /// Hidden from the API explorer. Numeric route segments go to the {id:int} action because its
    /// constraint gives it routing precedence. The email match ignores case by upper-casing both
    /// sides.
    /// </summary>
    [HttpGet("{email}")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ProducesResponseType(typeof(DriversView), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetIW8DriverByEmail([FromRoute] int companyId, [FromRoute] string email)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var driver = _context.IW8DriverLocations
            .Include(opt => opt.Location)
            .Include(opt => opt.Driver)
            .FirstOrDefault(opt => opt.Driver.Email.ToUpper() == email.ToUpper() && opt.Location.CompanyId == companyId);

        if (driver == null)
        {
            return NotFound();
        }

        return Ok(new DriversView(driver.Driver));
    }

    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<DriversView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetIW8DriversByRegno([FromRoute] int companyId, [FromQuery] string regno, [FromQuery] string email, [FromQuery] bool showDeleted = false, [FromQuery] int? page = 1, [FromQuery] int? pageSize = 50, [FromQuery] int? limit = null)
    {
        // Returns a paged search over the company's drivers. regno and email are exact,
        // case-insensitive filters, each skipped when null or empty. Deleted drivers are left out
        // unless showDeleted is set. page and pageSize default to 1 and 50.
        if (!this.ModelState.IsValid)
        {
            return BadRequest(this.ModelState);
        }
        // The company's driver ids are loaded into memory first and then used as a Contains filter
        // on drivers. An id repeated by several links in the company does not duplicate the
        // driver.
        List<int> locationDriverIds = _context.IW8DriverLocations
            .Include(opt => opt.Location)
            .Where(opt => opt.Location.CompanyId == companyId)
            .Select(opt => opt.DriverId)
            .ToList();

        IQueryable<IW8Drivers> matchingDriversQuery = _context.IW8Drivers
            .Where(opt => locationDriverIds.Contains(opt.Id));

        if (!String.IsNullOrEmpty(regno))
        {
            matchingDriversQuery = matchingDriversQuery.Where(opt => opt.RegNo.ToUpper() == regno.ToUpper());
        }

        if (!String.IsNullOrEmpty(email))
        {
            matchingDriversQuery = matchingDriversQuery.Where(opt => opt.Email.ToUpper() == email.ToUpper());
        }

        if (!showDeleted)
        {
            matchingDriversQuery = matchingDriversQuery.Where(opt => opt.RecordDeleted == false);
        }

        // limit caps the whole match set before paging. With limit=120 and pageSize=50, page 3
        // gets the last 20 rows and TotalResults is 120.
        if (limit.HasValue)
        {
            matchingDriversQuery = matchingDriversQuery.Take(limit.Value);
        }

        IQueryable<IW8Drivers> resultsQuery = matchingDriversQuery;
        // The filtered set is fully materialized here, so TotalResults counts every match (up to
        // limit), and paging is done in memory below.
        List<DriversView> results = resultsQuery
            .Select(opt => new DriversView(opt))
            .ToList();

        SearchResultsView<DriversView> returnVal = new SearchResultsView<DriversView>()
        {
            MetaData = new ResultsMetaView()
            {
                PageNumber = page.Value,
                PageSize = pageSize.Value,
                TotalResults = results.Count()
            }
        };

        // Skips (page-1)*pageSize rows. For example, page=2 and pageSize=50 skip 50 and take up to
        // 50, and a page past the end gives an empty Results with RecordsReturned 0.
        results = results
            .Skip((page.Value - 1) * pageSize.Value)
            .Take(pageSize.Value)
            .ToList();

        returnVal.MetaData.RecordsReturned = results.Count;
        returnVal.Results = results.ToArray();

        return Ok(returnVal);
    }

    [HttpPut("{id}")]
    [ProducesResponseType(typeof(DriversView), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> PutIW8Drivers([FromRoute] int companyId, [FromRoute] int id, [FromBody] IW8Drivers iW8Drivers)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The body's Id must equal the route id. Only then is the company-scoped lookup made, so a
        // mismatch gives 400 before any 404.
        if (id != iW8Drivers.Id)
        {
            return BadRequest(new ErrorResultView { ErrorReason = "Drivers object must have a defined Id value that matches the route value" });
        }

        IW8Drivers? dbDriver = _context.IW8DriverLocations
            .Include(opt => opt.Location)
            .Include(opt => opt.Driver)
            .Where(opt => opt.Location.CompanyId == companyId && opt.DriverId == id)
            .FirstOrDefault()?.Driver;

        if (dbDriver == null)
        {
            return StatusCode(StatusCodes.Status404NotFound, new ErrorResultView { ErrorReason = "Entity not found" });
        }

        // Overwrites the scalar fields of the tracked entity, clears the deleted flag and stamps
        // the edit time. Location and vehicle links are left unchanged. Name, Email and Password
        // are trimmed, so the body must supply them.
        dbDriver.RecordEdited = DateTime.UtcNow;
        dbDriver.RecordDeleted = false;
        dbDriver.RefNo = iW8Drivers.RefNo;
        dbDriver.RegNo = iW8Drivers.RegNo;
        dbDriver.Name = iW8Drivers.Name.Trim();
        dbDriver.Email = iW8Drivers.Email.Trim();
        dbDriver.Password = iW8Drivers.Password.Trim();
        // The response view is built from the request body rather than dbDriver, so the same flag
        // and timestamp are set on it to match the stored row.
        iW8Drivers.RecordDeleted = false;
        iW8Drivers.RecordEdited = DateTime.UtcNow;

        try
        {
            await _context.SaveChangesAsync();
        } catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResultView { ErrorReason = $"Exception Thrown, unable to save changes to database => {ex}" });
        }

        return CreatedAtAction(nameof(GetIW8Drivers), new { companyId, id = iW8Drivers.Id }, new DriversView(iW8Drivers));
    }

    [HttpPatch("{id}")]
    [ProducesResponseType(typeof(DriversView), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> PatchIW8Drivers([FromRoute] int companyId, [FromRoute] int id, [FromBody] Microsoft.AspNetCore.JsonPatch.JsonPatchDocument patchDoc)
    {
        // The driver is loaded through the company scope before the patch document is validated,
        // so an unknown or foreign id gives 404 even when the patch itself is invalid.
        IW8Drivers? dbDriver = _context.IW8DriverLocations
            .Include(opt => opt.Location)
            .Include(opt => opt.Driver)
            .Where(opt => opt.DriverId == id && opt.Location.CompanyId == companyId)
            .FirstOrDefault()?.Driver;

        if (dbDriver == null)
        {
            return StatusCode(StatusCodes.Status404NotFound, new ErrorResultView { ErrorReason = "Entity not found" });
        }

        EntityPatch entityPatch = new EntityPatch();
        // EntityPatch checks the document against the IW8Drivers type and exposes its reason in
        // LastError, which becomes the 400 body.
        if (!entityPatch.ValidatePatchDoc(typeof(IW8Drivers), patchDoc))
        {
            return BadRequest(new ErrorResultView() { ErrorReason = entityPatch.LastError });
        }

        // The patch is applied to the tracked entity, so the following SaveChanges writes whatever
        // properties it changed.
        patchDoc.ApplyTo(dbDriver);

        _context.SaveChanges();

        return Ok(new DriversView(dbDriver));
    }

    [HttpPost]
    [ProducesResponseType(typeof(DriversView), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> PostIW8Drivers([FromRoute] int companyId, [FromBody] ModifyIW8DriverRequest driver)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Both stay null when authorization throws, because the catch below swallows every
        // exception. The create then goes ahead without the location check.
        List<int>? authedLocationsIds = null;
        AuthResult? authResult = null;
        try
        {
            TelretiaAuthorization authHandler = new TelretiaAuthorization(_context, null);
            // authedLocationsIds keeps only the caller's locations in this company. They are used
            // later as the search scope when no vehicles are supplied.
            authResult = authHandler.Authorize(Request, null, true);

            authedLocationsIds = authResult.AuthedAccount.Locations
                .Where(opt => opt.CompanyId == companyId)
                .Select(opt => opt.Id)
                .ToList();

        } catch { }

        // Every requested vehicle's location must be among the account's locations, in any
        // company; the first one that is not aborts the request with
        // InsufficientPermissionsException.
        if (authResult?.AuthedAccount?.Locations != null)
        {
            if (driver.Vehicles?.Count > 0)
            {
                foreach (IW8DriverVehicleRequest vehicleReq in driver.Vehicles)
                {
                    if (!authResult.AuthedAccount.Locations.Any(authedLoc => authedLoc.Id == vehicleReq.IXDERO_LocationID))
                    {
                        throw new InsufficientPermissionsException($"User does not have access to the IXDERO_LocationID {vehicleReq.IXDERO_LocationID}");
                    }
                }
            }
        }

        IW8Drivers dbDriver = new IW8Drivers()
        {
            RecordCreated = DateTime.UtcNow,
            RecordDeleted = false,
            RefNo = driver.RefNo,
            RegNo = driver.RegNo,
            Name = driver.Name,
            Email = driver.Email,
            Password = driver.Password,
            Locations = new List<IW8DriverLocations>(),
            VehicleLocations = new List<iW8DriverVehicleLocation>()
        };
        List<IW8DriverVehicleRequest> vehicles = new List<IW8DriverVehicleRequest>();

        if (driver.Vehicles?.Count > 0)
        {
            // All requested vehicles are checked to exist in their location databases before
            // anything is written, so one unknown vehicle rejects the whole create.
            List<Tuple<bool, IW8DriverVehicleRequest>> validationResults = validateVehicleRequests(driver.Vehicles);

            if (validationResults.Any(req => req.Item1 == false))
            {
                StringBuilder sb = new StringBuilder("The following vehicle request(s) are invalid");

                foreach (Tuple<bool, IW8DriverVehicleRequest> invalidReq in validationResults.Where(req => req.Item1 == false))
                {
                    // Adds one line per rejected request, e.g. "-> W8_VehicleId: 12
                    // ixdeRo_LocationID: 4".
                    sb.Append($"\r\n-> W8_VehicleId: {invalidReq.Item2.W8_VehicleID}  ixdeRo_LocationID: {invalidReq.Item2.IXDERO_LocationID}");
                }
                return BadRequest(new ErrorResultView("Invalid Input", sb.ToString()));
            }

            vehicles = validationResults.Select(req => req.Item2).ToList();
        } else
        {
            // With no vehicles given and no authorized locations from the request, every location
            // of the company is searched for vehicles with the driver's RegNo.
            if (authedLocationsIds == null)
            {
                authedLocationsIds = _context.IW8Locations
                      .Where(opt => opt.CompanyId == companyId)
                      .Select(opt => opt.Id)
                      .ToList();
            }

            vehicles = getVehiclesByRegNo(driver.RegNo, authedLocationsIds);
        }

        // Adds one location link per distinct location and one vehicle link per vehicle. For
        // example, vehicles (7, loc 3), (9, loc 3) and (4, loc 5) give two location links and
        // three vehicle links. An empty vehicle list saves the driver with no links, so the
        // company-scoped reads will not find it.
        foreach (var locationGroup in vehicles.GroupBy(req => req.IXDERO_LocationID))
        {
            dbDriver.Locations.Add(new IW8DriverLocations()
            {
                CompanyId = companyId,
                LocationId = locationGroup.Key,
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RecordEdited = null,
            });

            foreach (IW8DriverVehicleRequest vehicleRequest in locationGroup)
            {
                dbDriver.VehicleLocations.Add(new iW8DriverVehicleLocation()
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,
                    ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                    W8_VehicleID = vehicleRequest.W8_VehicleID
                });
            }
        }

        try
        {
            _context.IW8Drivers.Add(dbDriver);
            // Adding the driver with its populated collections inserts the driver and all link
            // rows in a single SaveChangesAsync.
            await _context.SaveChangesAsync();
        } catch (Exception ex)
        {
            // Exception thrown, unable to write changes to database
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResultView("Internal Error", "Exception thrown while attempting to write changes to database", ex));
        }

        return StatusCode(StatusCodes.Status201Created, new DriversView(dbDriver));
    }

    // Function returns any vehicles in the given locations' databases matching the provided regNo
    private List<IW8DriverVehicleRequest> getVehiclesByRegNo(string regNo, List<int> locationIds)
    {
        // Runs one task per location. Each task opens and disposes its own WeighingSystemContext,
        // so no context is shared between threads. It collects ids of vehicles whose RegNo matches
        // ignoring case. Any exception for a location is swallowed, and that location then adds
        // nothing.
        List<Task<List<IW8DriverVehicleRequest>>> vehicleTasks = new List<Task<List<IW8DriverVehicleRequest>>>();
        foreach (int locId in locationIds)
        {
            vehicleTasks.Add(Task.Run(() =>
            {
                List<IW8DriverVehicleRequest> batchVehicles = new List<IW8DriverVehicleRequest>();
                try
                {
                    using (WeighingSystemContext w8Ctx = new DBAccess().GetContext(locId))
                    {
                        List<int> matchingVehicles = w8Ctx.Vehicles
                        .Where(opt => opt.RegNo.ToUpper() == regNo.ToUpper())
                        .Select(opt => opt.Id)
                        .ToList();

                        foreach (int vehId in matchingVehicles)
                        {
                            batchVehicles.Add(new IW8DriverVehicleRequest()
                            {
                                W8_VehicleID = vehId,
                                IXDERO_LocationID = locId
                            });
                        }
                    }
                }
                catch { }

                return batchVehicles;
            }));
        }

        // Blocks until all tasks finish, then flattens their lists in locationIds order. An empty
        // locationIds gives an empty list.
        return Task.WhenAll(vehicleTasks).Result.SelectMany(vehicleRequests => vehicleRequests).ToList();
    }

    // Function attempts to verify each IW8DriverVehicleRequest if the instance is linked to an existing entity. All requests are returned with
    // a Tuple<> where the first field indicates whether the request is for an existing entity 
    private List<Tuple<bool, IW8DriverVehicleRequest>> validateVehicleRequests(List<IW8DriverVehicleRequest> vehicleRequests)
    {
        // Groups requests by location so each location database is opened once. Each request is
        // paired with true when a vehicle with its W8_VehicleID exists there. Results come out
        // grouped by location in order of first appearance. Exceptions here are not caught, so
        // they reach the caller through Result.
        List<Task<List<Tuple<bool, IW8DriverVehicleRequest>>>> driverValidationTasks = new List<Task<List<Tuple<bool, IW8DriverVehicleRequest>>>>();
        foreach (var locationGroup in vehicleRequests.GroupBy(vehicleRequest => vehicleRequest.IXDERO_LocationID))
        {
            // The context is created on the calling thread for each group and captured by that
            // group's task, and the using block inside the task disposes it.
            var groupContext = new DBAccess(_context).GetContext(locationGroup.Key);
            driverValidationTasks.Add(Task.Run(() =>
            {
                List<Tuple<bool, IW8DriverVehicleRequest>> locationValidationResults = new List<Tuple<bool, IW8DriverVehicleRequest>>();

                using (WeighingSystemContext w8Ctx = groupContext)
                {
                    foreach (IW8DriverVehicleRequest vehicleRequest in locationGroup)
                    {
                        locationValidationResults.Add(new Tuple<bool, IW8DriverVehicleRequest>(w8Ctx.Vehicles.Any(v => v.Id == vehicleRequest.W8_VehicleID), vehicleRequest));
                    }
                }

                return locationValidationResults;
            }));
        }

        return Task.WhenAll(driverValidationTasks).Result.SelectMany(result => result).ToList();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteIW8Drivers([FromRoute] int companyId, [FromRoute] int id)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Loads the driver by id alone, with both link collections, so that the company check
        // below can inspect its location links.
        IW8Drivers? iW8Driver = await _context.IW8Drivers.Include(opt => opt.Locations).Include(opt => opt.VehicleLocations).FirstOrDefaultAsync(opt => opt.Id == id);
        if (iW8Driver == null)
        {
            return NotFound(new ErrorResultView() { ErrorReason = "Entity not found" });
        }

        // The driver must have at least one location link in the route's company; otherwise the
        // request fails with InsufficientPermissionsException instead of 404.
        if (!iW8Driver.Locations.Any(opt => opt.CompanyId == companyId))
        {
            throw new InsufficientPermissionsException("You do not have permissions to modify this entity");
        }

        // The location links, vehicle links and driver are all removed in the same
        // SaveChangesAsync, so the row is deleted from the database rather than only flagged.
        _context.IW8DriverLocations.RemoveRange(iW8Driver.Locations);
        _context.IW8DriverVehicleLocations.RemoveRange(iW8Driver.VehicleLocations);
        _context.IW8Drivers.Remove(iW8Driver);

        await _context.SaveChangesAsync();
        iW8Driver.RecordDeleted = true;
        return NoContent();
    }
}
