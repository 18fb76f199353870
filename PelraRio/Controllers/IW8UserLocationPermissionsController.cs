/*
 * Exposes GET and PUT endpoints that read and replace the role JSON stored on one user's link to
 * one location. Both actions follow the same sequence. They authorize the request, load the user
 * with its location links and their locations, and check that the session may reach that user.
 * They then find the requested link, check that the session may reach that location's company, and
 * read or write the AccountPermissions string. Telretia employees pass every company check, IXDERO
 * administrators who are not employees are held to the companies of their own session's locations,
 * and other sessions are refused.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.Security.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers
{
    /// <summary>
    /// The route values carry no type constraint, so any segment matches the template; conversion
    /// to each action's int parameters happens during model binding.
    /// </summary>
    [Route("api/Telretia/v2/IW8Users/{userId}/Locations/{locationId}/Permissions")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "Security")]
    public class IW8UserLocationPermissionsController : ControllerBase
    {

        #region Constructors

        /// <summary>
        /// Tracked context used both to query users and to save changes; the same instance is
        /// handed to the authorization service.
        /// </summary>
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaAuthorization _authSvc;

        public IW8UserLocationPermissionsController(iW8SettingsSecurityContext ixdero)
        {
            _iw8Ctx = ixdero;
            // The authorization service is built here over the injected context, with null passed
            // as its second argument.
            _authSvc = new(ixdero, null);
        }

        #endregion

        #region Routes


        /// <summary>
        /// Get the parameters associated with a users location association
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="locationId"></param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(AccountRole), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        public IActionResult GetUserLocationPermission([FromRoute] int userId, [FromRoute] int locationId)
        {
            // The auth result drives every later branch: its administrator and employee flags
            // choose which company checks apply, and AuthedAccount supplies the session's own
            // locations.
            AuthResult auth = _authSvc.Authorize(Request);

            //Get the user
            IW8Users? user = _iw8Ctx.IW8Users
                .Include(user => user.Locations)
                .ThenInclude(userLocation => userLocation.Location)
                .Include(user => user.UserSettings)
                .FirstOrDefault(user => user.Id == userId);

            // The query above must include Locations and each link's Location, because both
            // company checks read userLocation.Location.CompanyId in memory; an unknown user id is
            // thrown as an exception instead of returned as a result.
            if (user is null)
            {
                throw new EntityNotFoundException($"User Id {userId} does not exist");
            }

            //Session must be from the account or be a superuser
            if (auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                // Company ids of the session's own locations, duplicates allowed. Example: session
                // locations in companies 3 and 7 give [3, 7], and a user linked to locations in
                // companies 5 and 7 passes this user-level check because 7 is shared.
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session does not have access to this entity"));
                }
            }
            else if (!auth.IsTelretiaEmployee)
            {
                // A session that is neither an IXDERO administrator nor a Telretia employee may not
                // read another user's location permissions at all.
                return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session must have IXDERO Administrative permissions to view account permissions"));
            }

            // Picks the link by LocationId among the already-loaded links, so a location that
            // exists but is not linked to this user yields null and a not-found exception rather
            // than a 403.
            IW8UserLocations? userLocation = user.Locations.FirstOrDefault(userLocation => userLocation.LocationId == locationId);

            if (userLocation is null)
            {
                throw new EntityNotFoundException($"User {userId} does not have access to location {locationId}");
            }

            //Administrators may only view locations within their own companies
            if (auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                // Second, narrower check on the requested location itself. Continuing the example,
                // if the link's location belongs to company 5, [3, 7] does not contain it, so the
                // request is forbidden even though the user-level check passed.
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!sessionCompanyIds.Contains(userLocation.Location.CompanyId))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session does not have access to this entity"));
                }
            }

            //if permissions exist return them
            if (!string.IsNullOrEmpty(userLocation.AccountPermissions))
            {
                // Stored permissions are the JSON written by the PUT action below, returned after
                // deserializing into AccountRole.
                return Ok(Newtonsoft.Json.JsonConvert.DeserializeObject<AccountRole>(userLocation.AccountPermissions));
            }

            // With null or empty stored JSON, a default role is derived from a temporary
            // AuthResult whose AccountTemplate describes this user as an IW8User. Nothing is
            // written back, so the default is rebuilt on each request; UserSettings is the first
            // entry, or null when the collection is null or empty.
            return Ok(new AuthResult()
            {
                AccountTemplate = new AccountTemplate()
                {
                    Id = userId,
                    Name = string.Empty,
                    Email = userLocation.User.Email,
                    RefNo = userLocation.User.RefNo,
                    RegNo = string.Empty,
                    AccountType = AccountType.IW8User,
                    UserSettings = userLocation.User.UserSettings?.FirstOrDefault()
                }
            }.GetDefaultW8RoleTemplate());
        }

        /// <summary>
        /// Updates the permissions object for an account
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="locationId"></param>
        /// <param name="newAccountRole"></param>
        /// <returns></returns>
        [HttpPut]
        [ProducesResponseType(typeof(AccountRole), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        public IActionResult UpdateUserLocationPermission([FromRoute] int userId, [FromRoute] int locationId, [FromBody] AccountRole newAccountRole)
        {
            // Same authorization and lookup sequence as the GET action, except that UserSettings
            // is not loaded because no default role is built here.
            AuthResult auth = _authSvc.Authorize(Request);

            //Get the user
            IW8Users? user = _iw8Ctx.IW8Users
                .Include(user => user.Locations)
                .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefault(user => user.Id == userId);

            if (user is null)
            {
                throw new EntityNotFoundException($"User Id {userId} does not exist");
            }

            //Session must be from the account or be a superuser
            if (auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session does not have access to this entity"));
                }
            }
            else if (!auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                // Sessions with neither flag are refused before the location is looked up, so they
                // get 403 rather than a not-found exception for an unlinked location.
                return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session must have IXDERO Administrative permissions to make changes to account permissions"));
            }


            IW8UserLocations? userLocation = user.Locations.FirstOrDefault(userLocation => userLocation.LocationId == locationId);

            if (userLocation is null)
            {
                throw new EntityNotFoundException($"User {userId} does not have access to location {locationId}");
            }

            //Administrators may only change locations within their own companies
            if (auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!sessionCompanyIds.Contains(userLocation.Location.CompanyId))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, "Session does not have access to this entity"));
                }
            }

            // The whole incoming role replaces the stored JSON with no merge against the previous
            // value; the change lives only in the tracked entity until SaveChanges succeeds.
            userLocation.AccountPermissions = Newtonsoft.Json.JsonConvert.SerializeObject(newAccountRole);

            try
            {
                // This overload takes the auth result and a null second argument. An
                // UnauthorizedAccessException from it becomes a 403, and any other exception a 500
                // carrying the exception in the error view.
                _iw8Ctx.SaveChanges(auth, null);
            }
            catch (UnauthorizedAccessException ex)
            {
                return StatusCode(403, auth.SanitizeWithError(System.Net.HttpStatusCode.Forbidden, ex));
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ErrorResultView("Internal Error", "Exception thrown while attempting to write changes", ex));
            }

            // Echoes the request body rather than re-reading the stored value.
            return Ok(newAccountRole);
        }
        #endregion
    }
}
