/*
 * Exposes REST endpoints under a user's route for listing, checking, adding and removing the
 * locations linked to that user. Each action first authorizes the request through the
 * authorization service, then checks that the caller's session companies overlap the target user,
 * and only then reads or changes data. Reads project locations into LocationView results, while
 * add and remove change the tracked user entity and persist it with a single SaveChanges call. The
 * authorization service and the queries share the one context passed to the constructor.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.IW8SecuritySettings;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.Security.Models.View;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Linq.Expressions;


namespace PelraRio.Controllers
{
    /// <summary>
    /// IgnoreApi keeps these endpoints out of the API explorer, so generated Swagger documents omit
    /// them even though routing still serves them.
    /// </summary>
    [ApiController]
    [Route("api/Users/{userId}/Locations")]
    [Produces("application/json")]
    [ApiExplorerSettings(IgnoreApi=true)]
    public class UserLocationsController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        /// <summary>
        /// Built from the same context as _iw8Ctx, so authorization lookups and data queries run
        /// against one DbContext instance per controller.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        public UserLocationsController(iW8SettingsSecurityContext ixdero)
        {
            _iw8Ctx = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero);
        }


        #region API endpoints

        /// <summary>
        /// Returns all locations that userId is associated with
        /// </summary>
        /// <param name="userId">userId of the user in question</param>
        /// <param name="companyId">Optional param to only return companyId locations</param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(SearchResultsView<LocationView>))]
        [ProducesResponseType(StatusCodes.Status403Forbidden, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status404NotFound, Type = typeof(ErrorResultView))]
        public IActionResult GetUserLocations([FromRoute] int userId, [FromQuery] int? companyId, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            // Authorize is called without a target entity, so only the session is validated here;
            // access to this user is checked below.
            AuthResult authResult = _authSvc.Authorize(Request);
            // The session's company ids come from the locations on the authenticated account, and
            // may contain duplicates.
            var sessionCompanyIds = authResult.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();

            // Read-only, so the user and its locations are loaded untracked; all filtering and
            // paging below run in memory over this loaded graph.
            var user = _iw8Ctx.IW8Users.AsNoTracking().Include(user => user.Locations).ThenInclude(userLocation => userLocation.Location).FirstOrDefault(user => user.Id == userId);

            if (user == null)
            {
                throw new EntityNotFoundException($"UserId {userId} does not exist");
            }
            else
            if (!authResult.IsTelretiaEmployee && !user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
            {
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }

            // AsQueryable wraps the in-memory collection, so the Where, Filter, Count and
            // Skip/Take calls that follow run as LINQ to Objects.
            var locQuery = user.Locations.Select(userLocations => userLocations.Location).AsQueryable();

            if (companyId.HasValue)
            {
                locQuery = locQuery.Where(opt => opt.CompanyId == companyId.Value);
            }

            // Count and paging come after this filter, so TotalResults reflects only the locations
            // left after the companyId and authResult filters.
            locQuery = locQuery.Filter(authResult).AsQueryable();

            // Paging example with page 3 and pageSize 25: Skip(50).Take(25). If 60 locations
            // remain, this returns 10 results.
            var result = new SearchResultsView<LocationView>()
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = locQuery.Count(),
                },
                Results = locQuery.Skip((page - 1) * pageSize).Take(pageSize).Select(loc => new LocationView(loc)).ToArray()
            };

            // On the last page RecordsReturned can be smaller than PageSize, which is why it is
            // set from the materialized array.
            result.MetaData.RecordsReturned = result.Results.Length;

            return Ok(result);
        }

        /// <summary>
        /// Checks the user in question has access to the provided locationId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="locationId"></param>
        /// <returns></returns>
        [HttpGet("{locationId}")]
        [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IW8UserView[]))]
        [ProducesResponseType(StatusCodes.Status403Forbidden, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status404NotFound, Type = typeof(ErrorResultView))]
        public IActionResult GetUserLocation([FromRoute] int userId, [FromRoute] int locationId)
        {
            // Read permission is checked against the locationId in the context of IW8UserLocations
            // before any user data is read.
            AuthResult authResult = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), AuthTablePermissions.Read);

            //need a create new query to verify this loaction is a valid session companyId with the userId
            var sessionCompanyIds = authResult.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();
            // Returns the UserId of the first IW8UserCompanies row linking this user to a session
            // company. When there is no such row, FirstOrDefault gives default.
            var companyId = _iw8Ctx.IW8UserCompanies.Where(opt => opt.UserId == userId && sessionCompanyIds.Contains(opt.CompanyId)).Select(opt => opt.UserId).FirstOrDefault();

            // An unlinked user is reported as not found (404) rather than forbidden, so the
            // response does not reveal whether the user exists.
            if (companyId == default)
                throw new EntityNotFoundException($"UserId {userId} does not exist or is not associated with current session companies");

            //single location item, close back our queryable
            var userLocation = _iw8Ctx.IW8UserLocations.Include(opt => opt.Location)
                                                       .Where(opt => opt.UserId == userId && opt.LocationId == locationId);

            // The projection runs in the database, and FirstOrDefault returns null when the user
            // has no link to this location.
            var result = userLocation.Select(userLoc => new LocationView(userLoc.Location)).FirstOrDefault();

            if (result == null)
                throw new EntityNotFoundException($"UserId {userId} does not have access to locationId {locationId}");

            return Ok(result);
        }

        /// <summary>
        /// Adds a new user and location connection.
        /// Requires write access credentials to the users location to add any users accessible location
        /// </summary>
        /// <param name="userId">user id to get new location connection</param>
        /// <param name="locationId">location id the user id is associated to</param>
        /// <returns>The updated user object</returns>
        [HttpPost("{locationId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent, Type = typeof(IW8UserView[]))]
        [ProducesResponseType(StatusCodes.Status403Forbidden, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status404NotFound, Type = typeof(ErrorResultView))]
        public IActionResult AddUserLocation([FromRoute] int userId, [FromRoute] int locationId)
        {
            // Write permission on the location is required before the user is loaded or changed.
            AuthResult authResult = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), AuthTablePermissions.Write);

            // This query is tracked, unlike the read endpoint, because AddLocationAccess changes
            // this entity and SaveChanges must see those changes.
            var user = _iw8Ctx.IW8Users.Include(user => user.Locations).ThenInclude(usrLoc => usrLoc.Location).Include(usr => usr.Companies).FirstOrDefault(usr => usr.Id == userId);
            // A missing user gives 404 before the company check runs, so an unknown user never
            // produces 403.
            if (user == null)
                throw new EntityNotFoundException($"User with id {userId} could not be found");

            EnsureUserInSessionCompanies(authResult, userId);

            // Find returns an entity already tracked by the context if there is one; otherwise it
            // queries the database by primary key.
            var location = _iw8Ctx.IW8Locations.Find(locationId);
            if (location == null)
                throw new EntityNotFoundException($"Location with id {locationId} could not be found");

            // The change stays in the context and is written only by the SaveChanges below.
            user.AddLocationAccess(location);

            _iw8Ctx.SaveChanges();

            return NoContent();
        }

        /// <summary>
        /// Requires write access to all sections to users companies. This could otherwise allow for operations meant for telretia devs only to execute
        /// </summary>
        /// <param name="userId">user id to get new location disconnect</param>
        /// <param name="locationId">location id the user id is being disconnected from</param>
        /// <returns></returns>
        [HttpDelete("{locationId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent, Type = typeof(IW8UserView[]))]
        [ProducesResponseType(StatusCodes.Status403Forbidden, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status404NotFound, Type = typeof(ErrorResultView))]
        public IActionResult RemoveUserLocation([FromRoute] int userId, [FromRoute] int locationId)
        {
            // Delete permission is required here, while the add endpoint checks Write.
            AuthResult authResult = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), AuthTablePermissions.Delete);

            // Loaded tracked with its locations and companies so RemoveLocationAccess works on the
            // full graph and SaveChanges persists the removal.
            var user = _iw8Ctx.IW8Users.Include(user => user.Locations).ThenInclude(usrLoc => usrLoc.Location).Include(usr => usr.Companies).FirstOrDefault(usr => usr.Id == userId);
            if (user == null)
                throw new EntityNotFoundException($"User with id {userId} could not be found");

            EnsureUserInSessionCompanies(authResult, userId);

            var location = _iw8Ctx.IW8Locations.Find(locationId);
            if (location == null)
                throw new EntityNotFoundException($"Location with id {locationId} could not be found");

            // Nothing reaches the database until the SaveChanges call that follows.
            user.RemoveLocationAccess(location);

            _iw8Ctx.SaveChanges();

            return NoContent();
        }
        #endregion

        /// <summary>
        /// Throws 403 unless the caller is an employee or the target user belongs to at least one
        /// of the session's companies. Callers run it after confirming the user exists.
        /// </summary>
        private void EnsureUserInSessionCompanies(AuthResult authResult, int userId)
        {
            // Employees skip the company overlap check entirely.
            if (authResult.IsTelretiaEmployee)
                return;

            var sessionCompanyIds = authResult.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();
            // The Contains call on the in-memory list becomes an IN clause, so the overlap test
            // runs as a single database query.
            if (!_iw8Ctx.IW8UserCompanies.Any(opt => opt.UserId == userId && sessionCompanyIds.Contains(opt.CompanyId)))
                throw new InsufficientPermissionsException("Session does not have access to this entity");
        }
    }
}
