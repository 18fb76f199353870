/*
 * Exposes GET and PUT endpoints for the user-wide permissions JSON kept in IW8Permissions on a
 * user record. Reading is allowed to Telretia employees, to IXDERO administrators whose session
 * shares a company with any of the user's locations, and to other sessions only for their own user
 * id. Writing is allowed only to employees and administrators, with the same company check for
 * administrators who are not employees. A missing user yields a 404 result, while denied access is
 * thrown as InsufficientPermissionsException.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers
{
    [ApiController]
    [Route("api/Telretia/v2/IW8Users/{userId:int}/Permissions")]
    [ApiExplorerSettings(GroupName = "Security")]
    public class IW8UserPermissionsController : Controller
    {
        #region Constructors

        public IW8UserPermissionsController(iW8SettingsSecurityContext ixdeRo)
        {
            _ixdero = ixdeRo;
            // Authorization service built over the same context instance, with null as its second
            // argument.
            _authSvc = new(ixdeRo, null);
        }


        #endregion

        #region Properties

        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        #endregion

        #region HTTP

        [HttpGet]
        [ProducesResponseType(typeof(AccountRole), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        public IActionResult GetUserPermissions([FromRoute] int userId)
        {
            // The flags on this result select one of three paths below: own-record only,
            // company-restricted, or unrestricted for employees.
            AuthResult auth = _authSvc.Authorize(Request);

            // Locations and each link's Location are eagerly loaded because the company check
            // reads Location.CompanyId in memory.
            IW8Users? entity = _ixdero.IW8Users.Include(user => user.Locations)
                .ThenInclude(location => location.Location)
                .FirstOrDefault(user => user.Id == userId);

            if (entity == null)
            {
                // An unknown user id gives a 404 result whose message carries the id.
                return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate user {userId}", null));
            }

            //session must be the account or an admin
            if (!auth.IsTelretiaEmployee && !auth.IsIW8Administrator)
            {
                // A session without administrative rights may only read its own permissions. The
                // cast assumes such a session's account is an IXDERO user.
                int sessionId = (auth.AuthedAccount.Account as IW8Users)!.Id;
                if (userId != sessionId)
                {
                    throw new InsufficientPermissionsException("Session does not have access to this entity");
                }

            }
            //Is an ixdero admin but not a telretia employee
            else if (auth.IsIW8Administrator && !auth.IsTelretiaEmployee)
            {
                //Verify the intended settings target is within their company posession
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                // Example: session companies [3, 7] against a user with locations in companies 5
                // and 9 share nothing, so access is denied; a single shared company is enough to
                // pass.
                if (!entity.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
                {
                    throw new InsufficientPermissionsException("Session does not have access to this entity");
                }
            }

            // Stored JSON takes precedence. When it is null or empty, GetDefaultIW8UserRole builds
            // a default from an AuthResult describing this user, and that default is not saved.
            if (!string.IsNullOrEmpty(entity.IW8Permissions))
            {
                return Ok(Newtonsoft.Json.JsonConvert.DeserializeObject<AccountRole>(entity.IW8Permissions));
            }

            return Ok(new AuthResult()
            {
                AccountTemplate = new AccountTemplate()
                {
                    Id = userId,
                    Name = string.Empty,
                    Email = entity.Email,
                    RefNo = entity.RefNo,
                    RegNo = string.Empty,
                    AccountType = AccountType.IW8User,
                    UserSettings = entity.UserSettings?.FirstOrDefault()
                }
            }.GetDefaultIW8UserRole());
        }

        [HttpPut]
        [ProducesResponseType(typeof(AccountRole), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        public IActionResult SetUserPermissions([FromRoute] int userId, [FromBody] AccountRole accountRole)
        {
            // Authorization runs before the user lookup.
            AuthResult auth = _authSvc.Authorize(Request);

            //session must be the account or an admin
            if (!auth.IsTelretiaEmployee && !auth.IsIW8Administrator)
            {
                // Unlike reading, writing gives a user no access to their own record. Only
                // administrators and Telretia employees get past this point.
                throw new InsufficientPermissionsException("Session must have IXDERO Administrative permissions to view account permissions");
            }

            // Because the user is loaded only after the role check, sessions without rights are
            // refused before any lookup, even for unknown ids.
            IW8Users? entity = _ixdero.IW8Users.Include(user => user.Locations)
                .ThenInclude(location => location.Location)
                .FirstOrDefault(user => user.Id == userId);

            if (entity == null)
            {
                return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate user {userId}", null));
            }

            // Because of the earlier check, only IXDERO administrators who are not employees reach
            // this block. Employees skip the company restriction.
            if (!auth.IsTelretiaEmployee)
            {
                //Verify the intended settings target is within their company posession
                List<int> sessionCompanyIds = auth.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!entity.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
                {
                    throw new InsufficientPermissionsException("Session does not have access to this entity");
                }
            }

            // Replaces the whole stored role with the serialized request body.
            entity.IW8Permissions = Newtonsoft.Json.JsonConvert.SerializeObject(accountRole);

            // Plain SaveChanges with no try/catch, so any failure during the save propagates out
            // of the action.
            _ixdero.SaveChanges();

            // Returns the body as received, not a re-read of the stored value.
            return Ok(accountRole);
        }

        #endregion
    }
}
