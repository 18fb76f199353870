using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers
{
    /// <summary>
    /// Mobile controller allowing clients to see which locations they have access to as well as adjust driver location access (owner only)
    /// </summary>
    [Route("api/{companyId}/Drivers/{driverId}/Locations")]
    [FormatFilter]
    [Produces("application/json")]
    [ApiExplorerSettings(GroupName = "TelretiaMobile")]
    public class DriverLocationsController : Controller
    {
        private readonly iW8SettingsSecurityContext _context;
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Initializes the location driver controller
        /// </summary>
        public DriverLocationsController(iW8SettingsSecurityContext context)
        {
            _context = context;
            // The authorization service is built on the same context as the controller, so its
            // queries share the request's database context.
            _authSvc = new TelretiaAuthorization(context);
        }

        /// <summary>Gets locations in a client's access scope</summary>
        /// <remarks>
        /// Queries against this table are designed to populate dropdown boxes and require speed.
        /// Tabletons are also imported into the locations table. However, tabletons do not have geographical data.
        ///
        /// # FAQ
        ///
        /// **Which tabletons imports into ixdeRo_Locations?**
        ///
        /// - TICKETS APP-public
        /// - TICKETS APP-DSL PICK UP (printer code 27)
        /// - TICKETS APP-DSL DELIVERY (printer code 28)
        /// - FUEL TICKET APP - NO VEHICLE NUMBER
        /// 
        ///
        /// **Why do users lack access to a location despite having a menu access permission for it?**
        ///
        /// Menu location restricts a user to one location. 2 ixdeRo_Users will each see a location, unable to switch between them.
        /// For database administrators, ixdeRo_Users.menuLocation should be set to -1 if they both have menu permission to the location.
        /// A secondary table, ixdeRo_UserLocations restricts form data queries to users.
        /// If no rows are in ixdeRo_UserLocations, all administrators can see data.
        /// If there are rows, only administrators with those permissions will be able to switch to that location
        /// to filter results based on their locations.
        /// </remarks>
        /// <param name="companyId">Company identifier.</param>
        /// <param name="driverId">Driver identifier.</param>
        /// <param name="page">Page number to return results of</param>
        /// <param name="pageSize">Number of results to return</param>
        /// <response code="200">Returned driver's location scope</response>
        [HttpGet]
        [ProducesResponseType(typeof(Common.Models.SearchResultsView<SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView>), 200)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        public IActionResult OnGetDriverLocations([FromRoute] int companyId, [FromRoute] int driverId, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            // Authorize is called without a location, because the scope is decided below by
            // account type.
            var authResult = _authSvc.Authorize(Request);

            IQueryable<IW8Locations> locationQuery = null;
            if (authResult.AuthedAccount.AccountType == AccountType.Driver)
            {
                // A driver session may only read its own location scope. Asking for another
                // driver's ID is refused, even within the same company.
                if (driverId != (authResult.AuthedAccount.Account as IW8Drivers).Id) throw new InsufficientPermissionsException("Session does not have access to the requested driver");
                // A driver sees the locations already loaded on the session, not a fresh database
                // query. Count, Skip and Take below then run in memory over that collection.
                locationQuery = authResult.AuthedAccount.Locations.AsQueryable();
            }
            else
            {
                if (!authResult.AuthedAccount.Locations.Any(loc => loc.CompanyId == companyId)) throw new InsufficientPermissionsException("Session does not have access to the requested company");
                // Any account that has at least one location in the company may list any driver's
                // locations in that company. The query joins through the driver-location rows and
                // returns only locations whose CompanyId matches the route.
                locationQuery = _context.IW8DriverLocations.Include(driverLoc => driverLoc.Location).AsNoTracking().Where(driverLoc => driverLoc.DriverId == driverId && driverLoc.Location.CompanyId == companyId).Select(driverLoc => driverLoc.Location);
            }

            // TotalResults counts the whole filtered set before paging, while Results holds only
            // one page. For example, with 60 matching locations, pageSize 25 and page 3, Skip is
            // (3 - 1) * 25 = 50. TotalResults is 60 and Results holds 10.
            var returnSearchResults = new Common.Models.SearchResultsView<SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView>
            {
                MetaData = new Common.Models.ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = locationQuery.Count(),
                },
                Results = locationQuery.Skip((page - 1) * pageSize).Take(pageSize).ToArray().Select(loc => new SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView(loc)).ToArray()
            };
            // RecordsReturned can be smaller than PageSize on the last page, and it is 0 past the
            // end.
            returnSearchResults.MetaData.RecordsReturned = returnSearchResults.Results.Count();

            return Ok(returnSearchResults);
        }

        /// <summary>Gets individual location</summary>
        /// <remarks>
        /// Queries against this table are designed to populate dropdown boxes and require speed.
        /// Tabletons are also imported into the locations table. However, tabletons do not have geographical data.
        ///
        /// # FAQ
        ///
        /// **Which tabletons imports into ixdeRo_Locations?**
        ///
        /// - TICKETS APP-public
        /// - TICKETS APP-DSL PICK UP (printer code 27)
        /// - TICKETS APP-DSL DELIVERY (printer code 28)
        /// - FUEL TICKET APP - NO VEHICLE NUMBER
        /// 
        ///
        /// **Why do users lack access to a location despite having a menu access permission for it?**
        ///
        /// Menu location restricts a user to one location. 2 ixdeRo_Users will each see a location, unable to switch between them.
        /// For database administrators, ixdeRo_Users.menuLocation should be set to -1 if they both have menu permission to the location.
        /// A secondary table, ixdeRo_UserLocations restricts form data queries to users.
        /// If no rows are in ixdeRo_UserLocations, all administrators can see data.
        /// If there are rows, only administrators with those permissions will be able to switch to that location
        /// to filter results based on their locations.
        /// </remarks>
        /// <param name="companyId">Company identifier.</param>
        /// <param name="driverId">Driver identifier.</param>
        /// <param name="locationId">Location identifier</param>
        /// <response code="200">Returned driver's location scope</response>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView"/>
        /// <seealso cref="ErrorHandling.Models.ErrorResultView"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8Locations"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8DriverLocations"/>
        [HttpGet("{locationId}")]
        [ProducesResponseType(typeof(SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView), 200)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public IActionResult GetIW8DriverLocations([FromRoute] int companyId, [FromRoute] int driverId, [FromRoute] int locationId)
        {
            var authResult = _authSvc.Authorize(Request);
            IW8Locations location = null;
            if (authResult.AuthedAccount.AccountType == AccountType.Driver)
            {
                if (driverId != (authResult.AuthedAccount.Account as IW8Drivers).Id) throw new InsufficientPermissionsException("Session does not have access to the requested driver");
                // For a driver, the lookup is limited to locations on the session. A location the
                // driver cannot access yields null and falls through to the check below.
                location = authResult.AuthedAccount.Locations.FirstOrDefault(loc => loc.Id == locationId);
            }
            else
            {
                if (!authResult.AuthedAccount.Locations.Any(loc => loc.CompanyId == companyId)) throw new InsufficientPermissionsException("Session does not have access to the requested company");
                // For other accounts, the location is found through the driver's access rows. If
                // the driver has no row for this location, the result is null.
                location = _context.IW8DriverLocations.Include(driverLoc => driverLoc.Location).AsNoTracking().Where(driverLoc => driverLoc.DriverId == driverId && driverLoc.LocationId == locationId).Select(driverLoc => driverLoc.Location).FirstOrDefault();
            }    
            
            // A missing location and a location outside the caller's scope both give the same
            // permissions error. The response therefore does not show whether the location exists.
            if (location == null) throw new InsufficientPermissionsException("Session does not have access to the requested location");
            // The company check runs only after the location is found, so a wrong company gives
            // 400 rather than 403.
            if (location.CompanyId != companyId) return BadRequest(new ErrorHandling.Models.ErrorResultView("Invalid Request", $"Requested location does not belong to company {companyId}"));   

            return Ok(new SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView(location));
        }

        /// <summary>Adds access to location for requesting driver</summary>
        /// <remarks>Allows owner to give driver access to a location</remarks>
        /// <param name="companyId">Company identifier.</param>
        /// <param name="driverId">Driver identifier.</param>
        /// <param name="locationId">Location identifier</param>
        /// <response code="204">Received and added to driver's location scope</response>
        /// <seealso cref="ErrorHandling.Models.ErrorResultView"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8Locations"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8DriverLocations"/>
        [HttpPost("{locationId}")]
        [ProducesResponseType(typeof(SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView), 204)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public IActionResult PostIW8DriverLocations([FromRoute] int companyId, [FromRoute] int driverId, [FromRoute] int locationId)
        {
            var authResult = _authSvc.Authorize(Request, locationId, true);
            // Two conditions must both hold. The caller must not be a driver, and must have insert
            // permission on ixdeRo_DriverLocations. Failing either one gives the same error.
            if (authResult.AuthedAccount.AccountType == AccountType.Driver || !authResult.HasTablePermission("ixdeRo_DriverLocations", AuthTablePermissions.Insert)) throw new InsufficientPermissionsException("Driver sessions do not have permissions to adjust driver location access");

            // The location is read without tracking because it is only used to check that it
            // exists and which company it belongs to.
            var location = _context.IW8Locations.AsNoTracking().FirstOrDefault(loc => loc.Id == locationId);
            if (location == null) throw new EntityNotFoundException($"Location {locationId} does not exist");
            // A location from another company is rejected before anything is written. This keeps
            // the CompanyId stored below equal to the location's own company.
            if (location.CompanyId != companyId) return BadRequest(new ErrorHandling.Models.ErrorResultView("Invalid Request", $"Requested location does not belong to company {companyId}"));

            // An existing access row for this driver and location is kept as it is.
            if (_context.IW8DriverLocations.Any(dloc => dloc.DriverId == driverId && dloc.LocationId == locationId)) return NoContent();

            // RecordCreated and RecordEdited are set in UTC. CompanyId comes from the route, and
            // it matches the location because of the check above.
            _context.IW8DriverLocations.Add(new IW8DriverLocations
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                DriverId = driverId,
                LocationId = locationId,
                CompanyId = companyId
            });
            _context.SaveChanges();

            return NoContent();
        }

        /// <summary>Removes access to location for requesting driver</summary>
        /// <remarks>Allows owner to remove driver access to a location</remarks>
        /// <param name="companyId">Company identifier.</param>
        /// <param name="driverId">Driver identifier.</param>
        /// <param name="locationId">Location identifier</param>
        /// <response code="204">Received and removed driver's location scope</response>
        /// <seealso cref="ErrorHandling.Models.ErrorResultView"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8Locations"/>
        /// <seealso cref="SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext.IW8DriverLocations"/>
        [HttpDelete("{locationId}")]
        [ProducesResponseType(typeof(SQL.Databases.iW8SettingsSecurity.ViewModels.IW8LocationView), 204)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public IActionResult DeleteIW8DriverLocations([FromRoute] int companyId, [FromRoute] int driverId, [FromRoute] int locationId)
        {
            var authResult = _authSvc.Authorize(Request, locationId, true);
            // This mirrors the insert rule but checks delete permission on ixdeRo_DriverLocations.
            if (authResult.AuthedAccount.AccountType == AccountType.Driver || !authResult.HasTablePermission("ixdeRo_DriverLocations", AuthTablePermissions.Delete)) throw new InsufficientPermissionsException("Driver sessions do not have permissions to adjust driver location access");

            // This query is tracked, unlike the read-only queries elsewhere, because the row is
            // passed to Remove. The first match is the one deleted.
            var driverLocation = _context.IW8DriverLocations.FirstOrDefault(dloc => dloc.DriverId == driverId && dloc.LocationId == locationId);
            if (driverLocation == null) throw new EntityNotFoundException($"Driver {driverId} does not currently have access to location {locationId}");
            _context.Remove(driverLocation);

            // Vehicle assignments for this driver at this location are removed together with the
            // access row. Both changes go out in the single SaveChanges below, so the driver never
            // ends up with vehicle assignments at a site they can no longer access. Rows are
            // matched by driver and location only, so assignments at the driver's other sites stay
            // untouched.
            _context.RemoveRange(_context.IW8DriverVehicleLocations.Where(opt => opt.ixdeRo_DriverID == driverId && opt.ixdeRo_LocationID == locationId));
            _context.SaveChanges();  
            
            return NoContent();
        }

        private bool IW8DriverLocationsExists(int id)
        {
            return _context.IW8DriverLocations.Any(e => e.Id == id);
        }
    }
}
