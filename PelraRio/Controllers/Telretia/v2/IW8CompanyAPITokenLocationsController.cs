/*
 * Serves a company API token's location links: listing them, reading one link's role permissions,
 * and adding, updating or revoking access. Each action authorizes the request through the bundle's
 * auth service, rejects callers without access to the route's company, and then loads the token by
 * company id and token Guid. The token is loaded together with its location links and each link's
 * location, and a missing token throws EntityNotFoundException. Read actions need only company
 * access. Write actions also demand an administrator user session, change the tracked token
 * through its own methods and then call SaveChangesAsync. Failures are raised as exceptions rather
 * than returned as error results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.Security.Models.View;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.Security.Extensions;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// Every action binds companyId and token from this shared route prefix, so a token is only
    /// ever looked up within the company named in the path.
    /// </summary>
    [Route("api/telretia/v2/IW8Companies/{companyId}/APITokens/{token}/Locations")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "Security")]

    public class IW8CompanyAPITokenLocationsController : ControllerBase
    {
        /// <summary>
        /// Supplies both AuthSvc and DbContext to every action; it is assigned once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly iW8Bundle _ixdero;

        public IW8CompanyAPITokenLocationsController(iW8Bundle iw8Bundle)
        {
            _ixdero = iw8Bundle;
        }

        /// <summary>
        /// Pages in memory over the token's already-loaded links, not in the database. For example,
        /// page=2 and pageSize=25 skip 25 links and take up to the next 25. TotalResults counts
        /// every link, so a token with 30 links reports 30 and returns 5 on page 2.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(List<IW8LocationView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetLocations(
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromQuery] int page=1,
            [FromQuery] int pageSize=25)
        {
            // Every action requires a session before any data is read.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);

            // The company check runs before any token query, so a caller without access gets a
            // permissions error whether or not the token exists.
            if (!auth.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            // ThenInclude is needed because IW8LocationView is built from tokenLocation.Location,
            // which would otherwise not be loaded. FirstOrDefaultAsync yields null when company
            // and token do not match together.
            var apiToken = await _ixdero.DbContext.IW8APITokens
                .Include(apiToken => apiToken.Locations)
                    .ThenInclude(tokenLocation => tokenLocation.Location)
                .FirstOrDefaultAsync(apiToken => apiToken.IW8CompanyID == companyId && apiToken.Token == token);

            if (apiToken == null)
                throw new EntityNotFoundException();

            // Ordering by IW8LocationID keeps page boundaries stable between calls, because the
            // links are not otherwise sorted.
            var locationList = new SearchResultsView<IW8LocationView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber=page,
                    PageSize=pageSize,
                    TotalResults=apiToken.Locations.Count
                },
                Results = apiToken.Locations
                .OrderBy(loc => loc.IW8LocationID)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(tokenLocation => new IW8LocationView(tokenLocation.Location))
                .ToArray()
            };

            // Set only after ToArray, so on the last page it can be smaller than PageSize.
            locationList.MetaData.RecordsReturned = locationList.Results.Length;

            return Ok(locationList);
        }

        /// <summary>
        /// Returns the stored role for one of the token's locations, or a default role when the
        /// link has no stored permissions.
        /// </summary>
        [HttpGet("{locationId}/Permissions")]
        [ProducesResponseType(typeof(AccountRole), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetLocationPermissions(
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromRoute] int locationId)
        {
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);

            if (!auth.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            var apiToken = await _ixdero.DbContext.IW8APITokens
                .Include(apiToken => apiToken.Locations)
                    .ThenInclude(tokenLocation => tokenLocation.Location)
                .FirstOrDefaultAsync(apiToken => apiToken.IW8CompanyID == companyId && apiToken.Token == token);

            if (apiToken == null)
                throw new EntityNotFoundException();

            // The link must match both the route location and this token; a location the token has
            // no link to yields EntityNotFoundException rather than a default role.
            var tokenLocation = apiToken.Locations
                .FirstOrDefault(loc => loc.IW8LocationID == locationId && loc.Token==token);

            if (tokenLocation == null)
                throw new EntityNotFoundException();

            // Null and empty strings both take the default path, so clearing the stored JSON to an
            // empty string has the same effect as never setting it.
            if (string.IsNullOrEmpty(tokenLocation.AccountPermissions))
            {
                //if no role permissions are specified for this location, we will deliver the default role permissions for an IXDERO API
                var tokenAccessRole = new AuthResult
                {
                    AccountTemplate = new AccountTemplate
                    {
                        Id = -1,
                        Name = apiToken.Name,
                        Email = string.Empty,
                        RefNo = null,
                        RegNo = string.Empty,
                        AccountType = AccountType.API,
                        UserSettings = null
                    }
                };

                return Ok(tokenAccessRole.GetDefaultW8RoleTemplate());
            }

            // Stored permissions are deserialized on every read; text that is not valid JSON makes
            // JsonConvert throw instead of falling back to the default.
            return Ok(JsonConvert.DeserializeObject<AccountRole>(tokenLocation.AccountPermissions));
        }

        /// <summary>
        /// Responds 201 when the token's AddLocationAccess reports true and 200 otherwise; both
        /// bodies are the full token view.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(APITokenView), 200)]
        [ProducesResponseType(typeof(APITokenView), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> AddLocationAccess(
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromBody] AddLocationRequest locationRequest)
        {
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);

            if (!auth.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            // Company access alone is enough to read, but changing a token's locations also
            // requires a user session with administrative rights.
            if (!auth.IsIW8Administrator || auth.AuthedAccount.AccountType != AccountType.IW8Admin)
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");


            // Loaded with tracking so that the change made by AddLocationAccess is detected by the
            // following SaveChangesAsync.
            var dbToken = await _ixdero.DbContext.IW8APITokens
                .Include(apiToken => apiToken.Locations)
                    .ThenInclude(tokenLocation => tokenLocation.Location)
                .FirstOrDefaultAsync(apiToken => apiToken.IW8CompanyID == companyId && apiToken.Token == token);

            if (dbToken == null)
                throw new EntityNotFoundException();

            // A separate query confirms that the requested location belongs to the route company
            // before the token is changed, so a token cannot be linked to another company's
            // location.
            if (!_ixdero.DbContext.IW8Locations.Any(loc => loc.Id == locationRequest.IW8LocationID && loc.CompanyId == companyId))
                throw new InvalidOperationException($"Location {locationRequest.IW8LocationID} doest not belong to company {companyId}");


            bool locationAdded = dbToken.AddLocationAccess(locationRequest);

            // Saves whether or not a link was added; if nothing was added, there are simply no
            // changes to write.
            await _ixdero.DbContext.SaveChangesAsync();

            // Created is given an empty location string, so the 201 response carries no usable
            // Location header.
            if (locationAdded)
                return Created(string.Empty, new APITokenView(dbToken));

            return Ok(new APITokenView(dbToken));
        }

        /// <summary>
        /// Replaces the role permissions of one of the token's location links and returns the
        /// updated token view.
        /// </summary>
        [HttpPut("{locationId}")]
        [ProducesResponseType(typeof(APITokenView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> UpdateLocationPermissions(
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromRoute] int locationId,
            [FromBody] UpdateLocationPermissionsRequest locationRequest)
        {
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);

            if (!auth.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            if (!auth.IsIW8Administrator || auth.AuthedAccount.AccountType != AccountType.IW8Admin)
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");

            var dbToken = await _ixdero.DbContext.IW8APITokens
                .Include(apiToken => apiToken.Locations)
                    .ThenInclude(tokenLocation => tokenLocation.Location)
                .FirstOrDefaultAsync(apiToken => apiToken.IW8CompanyID == companyId && apiToken.Token == token);

            if (dbToken == null)
                throw new EntityNotFoundException();


            //confirm the location id specified in the route is the same as the one specified in the body (if applicable)
            //we don't want a situation where say locationRequest.IW8LocationID is 446 and locationId is 449 and the API
            //simply updates the role of the location with Id 446, not the role for location 449 as called from the route

            locationRequest.IW8LocationID ??= locationId;
            // The null-coalescing step just above must run before this comparison; otherwise a
            // body that omits the id would be rejected as a mismatch.
            if (locationRequest.IW8LocationID != locationId)
                throw new InvalidInputException($"Request body specified location id of {locationRequest.IW8LocationID}, but the route specified location id of {locationId}. Request rejected as it may yeild undesired results");

            // Checks the coalesced id, which at this point always equals the route locationId.
            if (!_ixdero.DbContext.IW8Locations.Any(loc => loc.Id == locationRequest.IW8LocationID && loc.CompanyId == companyId))
                throw new InvalidOperationException($"Location {locationRequest.IW8LocationID} doest not belong to company {companyId}");

            //update location's role
            dbToken.UpdateLocationPermissions(locationRequest);

            // Persists the change made by UpdateLocationPermissions on the tracked token; the
            // returned view reflects the in-memory state after the save.
            await _ixdero.DbContext.SaveChangesAsync();
            return Ok(new APITokenView(dbToken));
        }

        /// <summary>
        /// Unlike add and update, this action makes no separate check that the location belongs to
        /// the company. It returns 204 whenever RemoveLocationAccess and the save complete without
        /// throwing.
        /// </summary>
        [HttpDelete("{locationId}")]
        [ProducesResponseType(204)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> RevokeLocationAccess(
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromRoute] int locationId)
        {
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);

            if (!auth.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            if (!auth.IsIW8Administrator || auth.AuthedAccount.AccountType != AccountType.IW8Admin)
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");


            var dbToken = await _ixdero.DbContext.IW8APITokens
                .Include(apiToken => apiToken.Locations)
                    .ThenInclude(tokenLocation => tokenLocation.Location)
                .FirstOrDefaultAsync(apiToken => apiToken.IW8CompanyID == companyId && apiToken.Token == token);

            if (dbToken == null)
                throw new EntityNotFoundException();

            // Runs on the tracked token, so whatever RemoveLocationAccess changes in its Locations
            // collection is written by the following save.
            dbToken.RemoveLocationAccess(locationId);

            await _ixdero.DbContext.SaveChangesAsync();
            return NoContent();
        }
    }
}
