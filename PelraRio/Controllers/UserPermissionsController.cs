/*
 * Reads and replaces a user's permission role, which is stored as a JSON string on the user
 * record. Both actions authorize the request first and then load the user together with its
 * locations and their companies. Sessions that are not Telretia employees must share a company
 * with the user and hold object permission on them. Writing also requires the session's own role
 * to pass a stricter check. An unknown user raises a not-found error, and a failed check raises a
 * permission error.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using PelraRio.Common.Helpers;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Models;
using PelraRio.ErrorHandling.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers;

[ApiController]
[ApiExplorerSettings(GroupName = "TelretiaGeneral", IgnoreApi = true)]
[Route("/api/users/{userId:int}/Permissions")]
public class UserPermissionsController : Controller
{
    // DB Context
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;

    public UserPermissionsController(iW8SettingsSecurityContext ixdeRo)
    {
        _ixdero = ixdeRo;
        // The authorization service reads through the same context that the controller uses for
        // user lookups.
        _authSvc = new TelretiaAuthorization(ixdeRo);

    }

    [HttpGet]
    public IActionResult GetUserPermissions([FromRoute] int userId)
    {
        var authResult = _authSvc.Authorize(Request);
        // The locations and their Location are loaded eagerly because the company check below
        // reads Location.CompanyId.
        var user = _ixdero.IW8Users.Include(user => user.Locations).ThenInclude(userLocation => userLocation.Location).FirstOrDefault(user => user.Id == userId);
        if (user == null)
        {
            throw new EntityNotFoundException($"Unable to locate user {userId}");
        }

        // Employees skip both the company check and the object check.
        if (!authResult.IsTelretiaEmployee)
        {
            var sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
            // Passes only when at least one of the user's locations is in a company where the
            // session has a location. A user with no locations always fails here.
            if (!user.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
            {
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }

            if (!authResult.HasObjectPermission(user))
            {
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }
        }

        // A null or empty stored value falls back to the session's default role, so callers always
        // receive a role.
        return Ok(string.IsNullOrEmpty(user.IW8Permissions) ? authResult.GetDefaultIW8UserRole() : JsonConvert.DeserializeObject<AccountRole>(user.IW8Permissions));
    }

    [HttpPut]
    public IActionResult SetUserPermissions ([FromRoute] int userId, [FromBody] AccountRole accountRole)
    {
        var authResult = _authSvc.Authorize(Request);
        // The role is compiled only when the session does not already carry one.
        authResult.IW8Role ??= authResult.CompileIW8AccountRole();
        // Every one of the four low bits must be set, and the overrides must be null. For example,
        // a DefaultPermission of 7 gives 7 & 15 = 7, which is rejected.
        if ((authResult.IW8Role.DefaultPermission & 15) != 15 || authResult.IW8Role.TableOverrides != null || authResult.IW8Role.TableOverrides?.Count == 0 )
        {
            throw new InsufficientPermissionsException("Session does not have suffecient permissions to modify IXDERO Account permissions");
        }
        var user = _ixdero.IW8Users.Include(user => user.Locations).ThenInclude(userLocation => userLocation.Location).FirstOrDefault(user => user.Id == userId);
        if (user == null)
        {
            throw new EntityNotFoundException($"Unable to locate user {userId}");
        }
        if (!authResult.IsTelretiaEmployee)
        {
            var sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
            if (!user.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
            {
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }

            if (!authResult.HasObjectPermission(user))
            {
                throw new InsufficientPermissionsException("Session does not have access to this entity");
            }
        }
       
        // The request body replaces the stored JSON entirely, with no merge against the previous
        // role.
        user.IW8Permissions = JsonConvert.SerializeObject(accountRole);
        _ixdero.SaveChanges();
        return Ok(accountRole);
    }
}
