/*
 * Reads, replaces and JSON-patches the permission set stored for one user at one location, kept as
 * a JSON string in the AccountPermissions column of an IW8UserLocations row. Each action first
 * authorizes the request for the route's location through the TelretiaAuthorization instance built
 * in the constructor. It then loads the matching non-deleted row together with its user and the
 * user's settings, and throws EntityNotFoundException when no row exists. Responses wrap the
 * user's email, reference number and first settings record in an AccountTemplate and compile the
 * stored JSON into an AccountRole through CompileW8AccountRole.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.JsonPatch.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;

namespace PelraRio.Controllers
{
    [Route("api/Users/{userId}/Locations/{locationId}/Permissions")]
    [ApiExplorerSettings(GroupName = "TelretiaGeneral")]
    [ApiController]
    [Produces("application/json")]
    public class UserLocationPermissionsController : ControllerBase
    {
        /// <summary>
        /// Database context that the queries, the saves and the authorization service all use, so
        /// they share one instance per controller.
        /// </summary>
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Builds the authorization service over the injected context instead of receiving it by
        /// injection, so authorization reads go through the same context as the actions.
        /// </summary>
        public UserLocationPermissionsController(iW8SettingsSecurityContext ixdero)
        {
            _iw8Ctx = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero, null);
        }

        [HttpGet]
        [ProducesResponseType(typeof(AccountRole), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public IActionResult GetUserLocationPermission([FromRoute] int userId, [FromRoute] int locationId)
        {
            // Authorizes the caller for this location before any permission data is read.
            var result = _authSvc.Authorize(Request, locationId, true);

            // Include and ThenInclude load User and UserSettings eagerly because the response
            // reads both. The RecordDeleted != true test skips only rows explicitly flagged true.
            var userLocationEntry = _iw8Ctx.IW8UserLocations.Include(userLoc => userLoc.User).ThenInclude(user => user.UserSettings)
                .Where(opt => opt.UserId == userId && opt.LocationId == locationId && opt.RecordDeleted != true).FirstOrDefault();

            if (userLocationEntry == null)
                throw new EntityNotFoundException($"Unable to locate an the user location entry for UserId {userId} and locationId {locationId}");

            // Id comes from the route rather than the row, and Name and RegNo are left as empty
            // strings. UserSettings takes the first entry, or null when the collection is null or
            // empty.
            var accountRole = new AuthResult()
                { AccountTemplate = new AccountTemplate()
                    { Id = userId,
                        Name = string.Empty,
                        Email = userLocationEntry.User.Email,
                        RefNo = userLocationEntry.User.RefNo,
                        RegNo = string.Empty,
                        AccountType = AccountType.User,
                        UserSettings = userLocationEntry.User.UserSettings?.FirstOrDefault()}
                }
                .CompileW8AccountRole(userLocationEntry.AccountPermissions);

            return Ok(accountRole);
        }

        [HttpPut]
        [ProducesResponseType(typeof(AccountRole), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public IActionResult UpdateUserLocationPermission([FromRoute] int userId, [FromRoute] int locationId, [FromBody] AccountRole newAccountRole)
        {
            // Set only when table-level write authorization throws but the parent-company fallback
            // succeeds; it then bypasses the row-level check below.
            bool accessGranted = false;
            
            AuthResult result = null;
            try
            {
                // Table-level write permission on IW8UserLocations is tried first, and any
                // exception sends control to the fallback path.
                result = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), AuthTablePermissions.Write);
            }
            catch (Exception e)
            {
                // The fallback is plain location authorization, accepted only if one of the authed
                // account's locations has CompanyId 1. A null anywhere in that chain compares as
                // not true, so the original exception is rethrown.
                result = _authSvc.Authorize(Request, locationId);
                if(result?.AuthedAccount?.Locations?.Any(loc => loc.CompanyId == 1) != true)//This location is directly accessible by the parent company
                    throw e;

                accessGranted = true;
            }

            var userLocationEntry = _iw8Ctx.IW8UserLocations.Include(userLoc => userLoc.User).ThenInclude(user => user.UserSettings)
                .Where(opt => opt.UserId == userId && opt.LocationId == locationId && opt.RecordDeleted != true).FirstOrDefault();

            if (userLocationEntry == null)
                throw new EntityNotFoundException($"Unable to locate an the user location entry for UserId {userId} and locationId {locationId}");

            // The row-level write check runs only on the path where table-level authorization
            // succeeded.
            if (accessGranted != true && !result.HasObjectPermission(userLocationEntry, AuthTablePermissions.Write, locationId))
                throw new InsufficientPermissionsException("User does not have write permission to this entry");
            
            // The whole request body replaces the stored permissions, with no merge with the
            // previous value.
            var serialized = JsonConvert.SerializeObject(newAccountRole);
            userLocationEntry.AccountPermissions = serialized;
            // Persists the new JSON before the response is compiled from the same serialized
            // string, so the reply matches what was stored.
            _iw8Ctx.SaveChanges();

            return Ok(new AuthResult()
                {
                    AccountTemplate = new AccountTemplate()
                        { 
                            Id = userId,
                            Name = string.Empty,
                            Email = userLocationEntry.User.Email,
                            RefNo = userLocationEntry.User.RefNo,
                            RegNo = string.Empty,
                            AccountType = AccountType.User,
                            UserSettings = userLocationEntry.User.UserSettings?.FirstOrDefault()
                        }
                }
                .CompileW8AccountRole(serialized));
        }

        [HttpPatch]
        [ProducesResponseType(typeof(AccountRole), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public IActionResult PatchUserLocationPermission([FromRoute] int userId, [FromRoute] int locationId, [FromBody] JsonPatchDocument<AccountRole> patchDoc,
            [FromQuery] bool parseResponse = true)
        {
            // Unlike PUT, there is no parent-company fallback here. Only table-level write
            // permission plus the row check below admits the request.
            var result = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), AuthTablePermissions.Write);

            var iw8UserLoc = _iw8Ctx.IW8UserLocations.Include(userLoc => userLoc.User).ThenInclude(user => user.UserSettings)
                .Where(opt => opt.UserId == userId && opt.LocationId == locationId && opt.RecordDeleted != true).FirstOrDefault();

            if (iw8UserLoc == null)
                throw new EntityNotFoundException($"Unable to locate an the user location entry for UserId {userId} and locationId {locationId}");

            if (!result.HasObjectPermission(iw8UserLoc, AuthTablePermissions.Write, locationId))
                throw new InsufficientPermissionsException("User does not have write permission to this entry");

            AccountRole accountRole = null;

            var accountTemplate = new AccountTemplate()
            {
                Id = userId,
                Name = string.Empty,
                Email = iw8UserLoc.User.Email,
                RefNo = iw8UserLoc.User.RefNo,
                RegNo = string.Empty,
                AccountType = AccountType.User,
                UserSettings = iw8UserLoc.User.UserSettings?.FirstOrDefault()
            };

            var authResult = new AuthResult() { AccountTemplate = accountTemplate };
            
            // Null or empty stored permissions start from the default role template, so a patch on
            // a fresh row applies to the defaults instead of to a null object.
            if (string.IsNullOrEmpty(iw8UserLoc.AccountPermissions))
                accountRole = authResult.GetDefaultW8RoleTemplate();
            else
                accountRole = JsonConvert.DeserializeObject<AccountRole>(iw8UserLoc.AccountPermissions);

            try
            {
                // ApplyTo edits accountRole in place. If an operation fails, the action returns
                // 400 before saving, so partial edits never reach the database.
                patchDoc.ApplyTo(accountRole);
            }
            catch (JsonPatchException e)
            {
                return BadRequest(new ErrorResultView("Invalid Input", "Exception thrown while attempting to apply patch document", e));
            }

            // Re-serializes the patched object so the stored string and the returned role come
            // from the same state.
            iw8UserLoc.AccountPermissions = JsonConvert.SerializeObject(accountRole);

            _iw8Ctx.SaveChanges();

            // With the default parseResponse of true, the role is recompiled from the saved JSON.
            // With false, the raw patched AccountRole is returned as-is.
            if (parseResponse)
                return Ok(authResult.CompileW8AccountRole(iw8UserLoc.AccountPermissions));

            return Ok(accountRole);
        }
    }
}
