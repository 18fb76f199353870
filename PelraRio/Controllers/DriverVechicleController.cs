/*
 * Serves HTTP endpoints that list, add and remove links between a driver and vehicles at
 * locations. Each action first authorizes the request with TelretiaAuthorization, and driver
 * accounts may only act on their own driverId. Link rows live in the settings-security context,
 * while vehicle details live in a per-location weighing-system context obtained from
 * DBAccess.GetContext. Listing pages the link rows, then loads each location's vehicles in a
 * parallel task. Adding checks that the driver and vehicle exist and also creates a
 * driver-location row if none exists; deleting removes a single link row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.APIModels.Request;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Extensions;

namespace PelraRio.Controllers
{
    [ApiExplorerSettings(GroupName = "TelretiaMobile")]
    [Route("api/{companyId}/Drivers/{driverId}/Vehicles")]
    [Produces("application/json")]
    public class DriverVechicleController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _context;
        private readonly TelretiaAuthorization _authSvc;

        public DriverVechicleController(iW8SettingsSecurityContext context)
        {
            _context = context;
            // The authorization service is built on the same injected context, so its lookups
            // share this request's context instance.
            _authSvc = new TelretiaAuthorization(context);
        }

        [HttpGet]
        [ProducesResponseType(typeof(IW8DriverVehicleView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult OnGetDriverVehicles([FromRoute] int companyId, [FromRoute] int driverId, [FromQuery] int? locationId, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            // The optional locationId is passed to authorization, and the result is reused below
            // to filter link rows by what the session may see.
            var authResult = _authSvc.Authorize(Request, locationId);

            // Driver sessions are restricted to their own id; this check does not restrict other
            // account types.
            if (authResult.AuthedAccount.AccountType == AccountType.Driver && driverId != (authResult.AuthedAccount.Account as IW8Drivers).Id)
            {
                throw new InsufficientPermissionsException("Session does not have access to the requested driver");
            }

            var driverLocationsQuery = _context.IW8DriverVehicleLocations
                                                .Include(driverLoc => driverLoc.Location)
                                                .Where(driverLoc => driverLoc.ixdeRo_DriverID == driverId);

            if (locationId.HasValue)
            {
                driverLocationsQuery = driverLocationsQuery.Where(driverLoc => driverLoc.ixdeRo_LocationID == locationId);
            }

            // ToList materialises every permitted row, so the total count and the paging below run
            // in memory, not in the database.
            var allowedDriverLocations = driverLocationsQuery.Filter(authResult).ToList();

            var filteredCount = allowedDriverLocations.Count();

            // For example, page 3 with pageSize 25 skips 50 rows and takes up to the next 25.
            allowedDriverLocations = allowedDriverLocations.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            var parallelTasks = new List<Task<List<IW8DriverVehicleView>>>();

            // Grouping by location means each location's weighing-system database is opened and
            // queried once per request.
            foreach (var locationVehicleGroup in allowedDriverLocations.GroupBy(d => d.ixdeRo_LocationID))
            {
                // Find and GetContext run on the request thread before Task.Run, so the task
                // itself uses only its own groupContext.
                var locationView = new IW8LocationView(_context.IW8Locations.Find(locationVehicleGroup.Key));
                var groupContext = new DBAccess(_context).GetContext(locationVehicleGroup.Key);
                parallelTasks.Add(Task.Run(() =>
                {
                    var resultList = new List<IW8DriverVehicleView>();
                    // Only vehicles that exist in the location database yield a result, so a page
                    // can hold fewer entries than the link rows it covers.
                    var w8VehicleIds = locationVehicleGroup.Select(loc => loc.W8_VehicleID).ToList();
                    // The using block disposes the per-location context when the task finishes.
                    using (var wsContext = groupContext)
                    {
                        var vehicles = wsContext.Vehicles.Where(v => w8VehicleIds.Contains(v.Id)).ToList();
                        foreach (var vehicle in vehicles)
                        {
                            resultList.Add(new IW8DriverVehicleView()
                            {
                                LocationId = locationVehicleGroup.Key,
                                Location = locationView,
                                VehicleId = vehicle.Id,
                                Vehicle = new DriverVehicleView(vehicle)
                            });
                        }
                    }

                    return resultList;
                }));
            }

            // Blocks until every location task completes, then flattens the lists in group order;
            // TotalResults counts permitted link rows, not vehicles found.
            var paginatedResults = Task.WhenAll(parallelTasks).Result.SelectMany(results => results).ToList();

            var outputView = new SearchResultsView<IW8DriverVehicleView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = filteredCount
                },
                Results = paginatedResults.ToArray()
            };

            return Ok(outputView);
        }

        [HttpPost]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult OnPostDriverVehicle([FromRoute] int companyId, [FromRoute] int driverId, [FromBody] IW8DriverVehicleRequest vehicleRequest)
        {
            // Authorization is scoped to the location named in the request body.
            var authResult = _authSvc.Authorize(Request, vehicleRequest.IXDERO_LocationID);

            if (authResult.AuthedAccount.AccountType == AccountType.Driver && driverId != (authResult.AuthedAccount.Account as IW8Drivers).Id)
            {
                throw new InsufficientPermissionsException("Session does not have access to the requested driver");
            }

            // Returns 404 through EntityNotFoundException when the driver id is unknown.
            if (!_context.IW8Drivers.Any(driver => driver.Id == driverId))
            {
                throw new EntityNotFoundException($"Driver {driverId} does not exist");
            }

            // The vehicle must exist in that location's weighing-system database; this context is
            // disposed before the link is saved.
            using (var wsContext = new DBAccess(_context).GetContext(vehicleRequest.IXDERO_LocationID))
            {
                if (!wsContext.Vehicles.Any(v => v.Id == vehicleRequest.W8_VehicleID))
                {
                    throw new EntityNotFoundException($"VehicleId {vehicleRequest.W8_VehicleID} does not exist for location {vehicleRequest.IXDERO_LocationID}");
                }
            }

            // The new link row gets both creation and edit times set to the current UTC time.
            _context.IW8DriverVehicleLocations.Add(new iW8DriverVehicleLocation()
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,

                ixdeRo_DriverID = driverId,
                ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                W8_VehicleID = vehicleRequest.W8_VehicleID,
            });

            // Adds a driver-location row only when none exists yet for this driver and location
            // pair, so the driver also becomes linked to the location.
            if (!_context.IW8DriverLocations.Any(dloc => dloc.LocationId == vehicleRequest.IXDERO_LocationID && dloc.DriverId == driverId))
            {
                _context.IW8DriverLocations.Add(new IW8DriverLocations()
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,

                    DriverId = driverId,
                    LocationId = vehicleRequest.IXDERO_LocationID
                });
            }

            // Both new rows are saved in one SaveChanges call that is given the authorization
            // result.
            _context.SaveChanges(authResult);

            return NoContent();
        }

        [HttpDelete]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetDriverVehicles([FromRoute] int companyId, [FromRoute] int driverId, [FromBody] IW8DriverVehicleRequest vehicleRequest)
        {
            var authResult = _authSvc.Authorize(Request, vehicleRequest.IXDERO_LocationID);

            if (authResult.AuthedAccount.AccountType == AccountType.Driver && driverId != (authResult.AuthedAccount.Account as IW8Drivers).Id)
            {
                throw new InsufficientPermissionsException("Session does not have access to the requested driver");
            }

            // The row is matched on driver, location and vehicle together; if several match, only
            // the first is removed.
            var driverVehicle = _context.IW8DriverVehicleLocations.FirstOrDefault(dloc => dloc.ixdeRo_DriverID == driverId && dloc.ixdeRo_LocationID == vehicleRequest.IXDERO_LocationID && dloc.W8_VehicleID == vehicleRequest.W8_VehicleID);

            if (driverVehicle == null)
            {
                throw new EntityNotFoundException($"Driver {driverId} does not have an entry for vehicle {vehicleRequest.W8_VehicleID}");
            }

            // Only the vehicle link is removed; this method leaves the driver-location row created
            // by the POST action in place.
            _context.IW8DriverVehicleLocations.Remove(driverVehicle);
            _context.SaveChanges(authResult);

            return NoContent();
        }
    }
}
