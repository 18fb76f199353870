/*
 * Serves a JSON API for IW8Users records in the iW8SettingsSecurityContext: paged search, fetch by
 * id, create, JSON Patch edit, delete and password reset. Every action first calls the
 * TelretiaAuthorization service built in the constructor over the same context, then branches on
 * the caller's role. Telretia employees may act on any user. IW8 administrators may act only on
 * users linked to a company of one of their session's locations, and other accounts are limited
 * further. Single-user lookups eager-load Locations with their Location so these company checks
 * run in memory. Writes are committed through the shared context at the end of each action.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions.IW8SecuritySettings;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.Security.ixdeRo;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using System.Net.Http;
using PelraRio.Common.Utilities;
using System.Security;
using Newtonsoft.Json;
using System.Net;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// [controller] resolves to IW8Users, so every action below sits under api/telretia/v2/IW8Users
    /// and is grouped with the Security endpoints in the API explorer.
    /// </summary>
    [Route("api/telretia/v2/[controller]")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "Security")]
    public class IW8UsersController : Controller
    {
        /// <summary>
        /// One context instance serves every query and save in this controller, and the same
        /// instance is handed to the authorization service.
        /// </summary>
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        public IW8UsersController(iW8SettingsSecurityContext ixdeRo)
        {
            _ixdero = ixdeRo;
            // The authorization service is created per controller from the injected context rather
            // than being injected itself; its second constructor argument is passed as null.
            _authSvc = new TelretiaAuthorization(ixdeRo, null);
        }

        /// <summary>
        /// Get ixdeRo Users
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="email"></param>
        /// <param name="showDeleted"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        [HttpGet()]
        [ProducesResponseType(typeof(SearchResultsView<IW8UserView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> GetUsers([FromQuery] int? companyId, [FromQuery] string email = null, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            // Table-level SELECT check; the returned AuthResult carries the role flags and the
            // session's locations that narrow the query below.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, null, typeof(IW8Users), AuthTablePermissions.SELECT);

            // The query starts from user–company link rows rather than users, so company
            // restrictions are plain column filters; users and their settings are loaded with
            // them.
            IQueryable<IW8UserCompanies> queryObj = _ixdero.IW8UserCompanies
                .Include(opt => opt.User)
                    .ThenInclude(usr => usr.UserSettings);


            // Non-employees only see link rows whose company belongs to one of their session's
            // locations; a session with no locations yields an empty list and so no rows.
            if (!authResult.IsTelretiaEmployee)
            {
                List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();
                queryObj = queryObj.Where(userCompany => sessionCompanyIds.Contains(userCompany.CompanyId));
            }

            // The explicit companyId is applied on top of the session filter, so asking for a
            // company outside the session returns an empty page rather than an error.
            if (companyId != null)
            {
                queryObj = queryObj.Where(opt => opt.CompanyId == companyId);
            }

            if (!string.IsNullOrEmpty(email))
            {
                // Both sides are upper-cased, so the match is a case-insensitive substring: "ann"
                // matches a stored email containing "Ann".
                email = email.ToUpper();
                queryObj = queryObj.Where(opt => opt.User.Email.ToUpper().Contains(email));
            }

            // Only the user's own deleted flag is checked here; the link row's flag is not
            // filtered.
            if (!showDeleted)
            {
                queryObj = queryObj.Where(opt => opt.User.RecordDeleted == false);
            }
            // Link rows are projected to users, and Distinct collapses a user linked to several
            // companies into one entry. Filter(authResult) then applies further auth filtering,
            // and ToList loads the whole match set, so paging below happens in memory.
            List<IW8Users> queryResult = queryObj.Select(opt => opt.User).Distinct().Filter(authResult).ToList();

            // TotalResults counts every match before paging. With 60 matches, page 3 and pageSize
            // 25, Skip is 50 and Take returns the last 10. A page below 1 gives a negative skip,
            // which LINQ treats as zero.
            SearchResultsView<IW8UserView> response = new SearchResultsView<IW8UserView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = queryResult.Count()
                },
                Results = queryResult
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .Select((IW8Users user) => new IW8UserView(user)).ToArray()
            };

            // Set after the slice is built because it can be less than PageSize on the last page,
            // or 0 past the end.
            response.MetaData.RecordsReturned = response.Results.Length;

            return Ok(response);
        }

        /// <summary>
        /// Get ixdeRo User by iW8UserId
        /// </summary>
        /// <param name="userId"></param>
        [HttpGet("{userId:int}")]
        [ProducesResponseType(typeof(IW8UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public IActionResult GetUserById([FromRoute] int userId)
        {
            // Synchronous variant of the same table-level SELECT check used by the search.
            AuthResult authResult = _authSvc.Authorize(Request, null, typeof(IW8Users), AuthTablePermissions.SELECT);

            // Locations and their Location rows are loaded so the company check below can read
            // Location.CompanyId; soft-deleted users are not excluded here.
            IW8Users? user = _ixdero.IW8Users
                .Include(user => user.Locations)
                    .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefault(user => user.Id == userId);

            // A missing id throws before any role check, so every caller gets the same not-found
            // outcome for a nonexistent user.
            if (user == null)
            {
                throw new EntityNotFoundException($"UserId {userId} does not exist or is not associated with current session companies");
            }
            // Non-employees must pass two checks: the user has at least one location in a session
            // company, and object-level SELECT permission holds. Both failures carry the same
            // message.
            if (!authResult.IsTelretiaEmployee)
            {
                List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(opt => opt.CompanyId).ToList();
                if (!user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
                {
                    throw new InsufficientPermissionsException("Session does not have access to this entity");
                }
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.SELECT))
                {
                    throw new InsufficientPermissionsException("Session does not have access to this entity");
                }

            }
            return Ok(new IW8UserView(user));
        }

        /// <summary>
        /// Create new ixdeRo User
        /// </summary>
        /// <param name="userRequest"></param>
        [HttpPost()]
        [ProducesResponseType(typeof(IW8UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public IActionResult CreateIW8User([FromBody] IW8CreateUserRequest userRequest)
        {
            // Table-level INSERT permission is checked before any request validation.
            AuthResult authResult = _authSvc.Authorize(Request, null, typeof(IW8Users), AuthTablePermissions.INSERT);

            // Email uniqueness is case-insensitive and ignores soft-deleted users, so a deleted
            // user's address can be taken again.
            if (_ixdero.IW8Users.Any(user => user.Email.ToUpper() == userRequest.Email.ToUpper() && user.RecordDeleted != true))
            {
                return BadRequest(new ErrorResultView
                    ("Duplicate Entry",
                    $"E-Mail address {userRequest.Email} is not available"));
            }
            else
            {
                // Each location request is normalised to an IW8LocationId. A ref number plus
                // company resolves to the id of a non-deleted location; otherwise an id must be
                // given directly. The resolved id is written back into the request object, which
                // all later steps read.
                foreach (CreateUserLocationRequest locationRequest in userRequest.IW8Locations)
                {
                    if (locationRequest.IW8LocationRefNo != null && locationRequest.IW8CompanyId != null)
                    {
                        locationRequest.IW8LocationId = _ixdero.IW8Locations
                            .Where(location => location.RecordDeleted == false && location.RefNo == locationRequest.IW8LocationRefNo && location.CompanyId == locationRequest.IW8CompanyId)
                            .Select(location => location.Id)
                            .FirstOrDefault();
                        // FirstOrDefault over an int column yields 0 when nothing matches, so 0
                        // here means the ref number was not found for that company.
                        if (locationRequest.IW8LocationId == 0)
                        {
                            return BadRequest(new ErrorResultView("Invalid Input", $"Unable to locate location with a refno of {locationRequest.IW8LocationRefNo} associated with company {locationRequest.IW8CompanyId}"));
                        }
                    }
                    else if (locationRequest.IW8LocationId == null)
                    {
                        // Reached when no id is given and the ref-number pair is incomplete;
                        // giving only one of ref number or company with an id falls through and
                        // uses the id.
                        return BadRequest(new ErrorResultView("Invalid / Missing Input", "Location requests must have iW8LocationID or both iW8LocationRefNo and iW8CompanyId specified"));
                    }
                }
                // After the loop above every request holds a non-null id. The role then decides
                // which locations may be assigned: employees need only existence, administrators
                // need a location in a session company, and others need one of their own session
                // locations.
                if (authResult.IsTelretiaEmployee)
                {
                    foreach (CreateUserLocationRequest locationRequest in userRequest.IW8Locations)
                    {
                        if (!_ixdero.IW8Locations.Any(location => location.Id == locationRequest.IW8LocationId))
                        {
                            return BadRequest(new ErrorResultView("Invalid Input", $"IXDERO Location Id {locationRequest.IW8LocationId} does not exist"));
                        }
                    }
                }
                else if (authResult.IsIW8Administrator)
                {
                    // Administrators get a thrown permission exception rather than a BadRequest,
                    // so a nonexistent location id also reports as no access.
                    List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                    foreach (CreateUserLocationRequest locationRequest in userRequest.IW8Locations)
                    {
                        if (!_ixdero.IW8Locations.Any(location => location.Id == locationRequest.IW8LocationId && sessionCompanyIds.Contains(location.CompanyId)))
                        {
                            throw new InsufficientPermissionsException($"Session does not have access to location {locationRequest.IW8LocationId}");
                        }
                    }
                }
                else
                {
                    List<int> sessionLocationIds = authResult.AuthedAccount.Locations.Select(location => location.Id).ToList();
                    foreach (CreateUserLocationRequest locationRequest in userRequest.IW8Locations)
                    {
                        // Value is safe here because the earlier loop returned for any request
                        // left without an id.
                        if (!sessionLocationIds.Contains(locationRequest.IW8LocationId.Value)
                            || !_ixdero.IW8Locations.Any(location => location.Id == locationRequest.IW8LocationId))
                        {
                            throw new InsufficientPermissionsException($"Session does not have access to location {locationRequest.IW8LocationId}");
                        }
                    }
                }

                // The whole graph is built in memory (user, location links, company links and one
                // settings row) so one SaveChanges inserts it together. The password is encrypted
                // only when supplied, RefNo is one more than the current maximum, and the role is
                // stored as serialized JSON.
                IW8Users user = new IW8Users
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,

                    Email = userRequest.Email,
                    Password = userRequest.Password == null
                        ? null
                        : new TelretiaEncrypter().Encrypt(userRequest.Password),
                    FirstName = userRequest.FirstName,
                    LastName = userRequest.LastName,
                    PhoneNumber = userRequest.PhoneNumber,
                    RefNo = _ixdero.IW8Users.Max(user => user.RefNo) + 1,
                    CompanyId = 9999,
                    Guid = Guid.NewGuid().ToString(),
                    UserSettings = new List<IW8UserSettings>(),
                    IW8Permissions = userRequest.IW8Role == null
                        ? null
                        : JsonConvert.SerializeObject(userRequest.IW8Role),
                    Locations = userRequest.IW8Locations
                        .Select(locationRequest => new IW8UserLocations
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            RefNo = 1, // Not sure what this does - always appears to be 1

                            LocationId=locationRequest.IW8LocationId.Value
                        })
                        .ToList(),
                    Companies = new List<IW8UserCompanies>()
                };
                // Ids are re-read after resolution to find the owning companies. Distinct gives
                // one link per company: locations 5 and 8 both in company 3 produce a single
                // company link for 3.
                List<int> requestLocationIds = userRequest.IW8Locations.Select((locationRequest) => locationRequest.IW8LocationId.Value).ToList();

                List<int> companiesConnected = _ixdero.IW8Locations
                    .Where(location => requestLocationIds.Contains(location.Id))
                    .Select(location => location.CompanyId)
                    .Distinct()
                    .ToList();

                // One company link row per distinct company; an empty location list leaves the
                // user with no companies.
                foreach (int add in companiesConnected)
                {
                    user.Companies.Add(new IW8UserCompanies
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        CompanyId = add
                    });
                }

                // The defaults take the first location and first company in list order; with no
                // locations both are null.
                IW8UserSettings userSettings = new IW8UserSettings
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,
                    RefNo = 1, // Not sure what this does - always appears to be 1

                    DefaultLocationId = user.Locations.FirstOrDefault()?.LocationId,
                    DefaultCompanyId = user.Companies.FirstOrDefault()?.CompanyId,
                    DefaultDepartmentId = 1 // Don't know what this does - always appears to be 1
                };
                // PortalAccountID lands in exactly one of three settings fields, chosen by
                // PortalType; any other value leaves all three unset.
                switch (userRequest.PortalType)
                {
                    case IW8PortalAccountType.ACCOUNT:
                        userSettings.CustomerPortalAccountID = userRequest.PortalAccountID;
                        break;
                    case IW8PortalAccountType.DRIVER:
                        userSettings.CustomerPortalDriverID = userRequest.PortalAccountID;
                        break;
                    case IW8PortalAccountType.VEHICLE:
                        userSettings.CustomerPortalVehicleID = userRequest.PortalAccountID;
                        break;

                }
                // Settings are attached only after the portal fields are filled, so the permission
                // check below sees the finished graph.
                user.UserSettings.Add(userSettings);

                // The object-level INSERT check runs on the fully built entity and before it is
                // added to the context, so a refusal leaves the context untouched.
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.INSERT))
                {
                    throw new InsufficientPermissionsException("Session does not have sufficient permissions for this entity");
                }
                else
                {
                    _ixdero.IW8Users.Add(user);
                    // Save failures are returned as a 500 carrying the exception in the error view
                    // rather than propagating.
                    try
                    {
                        _ixdero.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        return StatusCode(500, new ErrorResultView("Internal Error", "Exception thrown while attempting to write changes", ex));
                    }
                    // Returns 201 with a view built after the save, so values set during the save
                    // are included.
                    return StatusCode(201, new IW8UserView(user));
                }
            }

        }

        /// <summary>
        /// Edit ixdeRo User
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="patchDoc"></param>
        [HttpPatch("{userId:int}")]
        [ProducesResponseType(typeof(IW8UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public IActionResult PatchIW8User([FromRoute] int userId, [FromBody] JsonPatchDocument patchDoc)
        {
            // No table permission is passed here; access for this endpoint is decided by the role
            // branches below.
            AuthResult authResult = _authSvc.Authorize(Request, null, true);

            // Driver accounts are not authorized to access this endpoint
            if (authResult.AuthedAccount.AccountType == AccountType.DRIVER)
            {
                // The 403 body is the result of SanitizeWithError on the auth result, not a plain
                // ErrorResultView.
                return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Driver accounts do not have access to this endpoint"));
            }

            // Soft-deleted users are not excluded, so they can still be patched.
            IW8Users? user = _ixdero.IW8Users
                .Include(user => user.Locations)
                    .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefault(user => user.Id == userId);

            // Check entity exists
            if (user == null)
            {
                throw new EntityNotFoundException($"IXDERO User Id {userId} does not exist");
            }

            // All three branches validate and apply the patch the same way; they differ only in
            // who may reach that step. ValidatePatchDoc checks the paths against IW8Users before
            // ApplyTo mutates the tracked entity.
            EntityPatch requestPatcher = new EntityPatch();
            if (authResult.IsTelretiaEmployee)
            {
                bool allowed = requestPatcher.ValidatePatchDoc(typeof(IW8Users), patchDoc);

                if (!allowed)
                {
                    return BadRequest(new ErrorResultView("Invalid Operation Request", "Patch document either references fields that do not exist or are unable to be modified using this method"));
                }
                else
                {
                    patchDoc.ApplyTo(user);
                }
            }
            else if (authResult.IsIW8Administrator)
            {
                // Administrators may patch a user only if at least one of the user's locations
                // belongs to a session company.
                List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                
                if (!user.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
                {
                    throw new InsufficientPermissionsException("Session does not have access to entity");
                }

                bool allowed = requestPatcher.ValidatePatchDoc(typeof(IW8Users), patchDoc);

                if (!allowed)
                {
                    return BadRequest(new ErrorResultView("Invalid Operation Request", "Patch document either references fields that do not exist or are unable to be modified using this method"));
                }
                else
                {
                    patchDoc.ApplyTo(user);
                }
            }
            else
            {
                // Any other account may patch only its own record, matched by Id against the
                // session's account.
                IW8Users? authedUser = authResult.AuthedAccount.Account as IW8Users;
                
                if (user.Id != authedUser.Id)
                {
                    throw new InsufficientPermissionsException("Session does not have access to entity");
                }

                bool allowed = requestPatcher.ValidatePatchDoc(typeof(IW8Users), patchDoc);

                if (!allowed)
                {
                    return BadRequest(new ErrorResultView("Invalid Operation Request", "Patch document either references fields that do not exist or are unable to be modified using this method"));
                }
                else
                {
                    patchDoc.ApplyTo(user);
                }

            }

            // One save commits whatever ApplyTo changed on the tracked user; the BadRequest and
            // 403 returns above skip it, so nothing is written.
            _ixdero.SaveChanges();
            return Ok(new IW8UserView(user));
        }

        /// <summary>
        /// Delete ixdeRo User
        /// </summary>
        /// <param name="userId"></param>
        [HttpDelete("{userId:int}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public async Task<IActionResult> DeleteIW8UserAsync([FromRoute] int userId)
        {
            // Table-level DELETE permission is required before any role check.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, null, typeof(IW8Users), AuthTablePermissions.DELETE);

            // This lookup does not exclude soft-deleted users.
            IW8Users? user = _ixdero.IW8Users
                .Include(user => user.Locations)
                    .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefault(user => user.Id == userId);

            // Check entity exists
            if (user == null)
            {
                throw new EntityNotFoundException($"IXDERO User Id {userId} does not exist");
            }

            // Only employees and administrators may delete; every other account gets a 403 even
            // with table DELETE permission.
            if (authResult.IsTelretiaEmployee)
            {
                await user.DeleteFromDatabaseAsync(_ixdero);
            }
            else if (authResult.IsIW8Administrator)
            {
                // The administrator rule is the same company-overlap check used by patch and
                // password reset.
                List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (user.Locations.Any(userLocation => sessionCompanyIds.Contains(userLocation.Location.CompanyId)))
                {
                    await user.DeleteFromDatabaseAsync(_ixdero);
                }
                else
                {
                    return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have access to entity"));
                }
            }
            else
            {
                return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have sufficient permissions to perform this action"));
            }
            // This SaveChanges overload takes the auth result and commits what
            // DeleteFromDatabaseAsync did on the context; the 403 returns above skip it.
            _ixdero.SaveChanges(authResult);

            return NoContent();
        }

        /// <summary>
        /// Resets or changes a user's password; unlike the patch route this one is a POST to a
        /// Password sub-resource.
        /// </summary>
        [HttpPost("{userId:int}/Password")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public async Task<IActionResult> ResetIW8UserPassword([FromRoute] int userId, [FromBody] ChangePasswordRequestV2 passwordRequest)
        {
            // Authorized without a table permission; the role branches below decide access.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, null, true);

            if (authResult.AuthedAccount.AccountType == AccountType.DRIVER)
            {
                return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Driver accounts do not have access to this endpoint"));
            }

            // Unlike the other single-user lookups this one excludes soft-deleted users, so their
            // passwords cannot be reset and they return not found.
            IW8Users? user = await _ixdero.IW8Users
                .Include(user => user.Locations)
                    .ThenInclude(userLocation => userLocation.Location)
                .FirstOrDefaultAsync(user => user.Id == userId && user.RecordDeleted != true);

            if (user == null)
            {
                throw new EntityNotFoundException($"IXDERO User Id {userId} does not exist");
            }
            // There are four tiers: employees may reset any user, administrators users in their
            // companies, ADMIN accounts users sharing a location, and anyone else only themselves.
            // Only the last tier must supply the old password.
            if (authResult.IsTelretiaEmployee)
            {
                user.UpdatePassword(passwordRequest.newPassword);
            }
            else if (authResult.IsIW8Administrator)
            {
                List<int> sessionCompanyIds = authResult.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                if (!user.Locations.Any(location => sessionCompanyIds.Contains(location.Location.CompanyId)))
                {
                    return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have access to entity"));
                }

                user.UpdatePassword(passwordRequest.newPassword);
            }
            else if (authResult.AuthedAccount.AccountType == AccountType.ADMIN)
            {
                // ADMIN accounts are matched on exact location ids, not companies, so the user
                // must share at least one actual location with the session.
                List<int> authedLocationIds = authResult.AuthedAccount.Locations.Select(location => location.Id).ToList();

                if (!user.Locations.Any(userLoc => authedLocationIds.Contains(userLoc.LocationId)))
                {
                    return StatusCode(403, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have access to entity"));
                }
                user.UpdatePassword(passwordRequest.newPassword);
            }
            else
            {
                IW8Users? authedUser = authResult.AuthedAccount.Account as IW8Users;
                if (user.Id != authedUser.Id)
                {
                    return StatusCode((int)HttpStatusCode.Forbidden, authResult.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have access to entity"));
                }
                else
                {
                    // The old password is compared with the stored value both after encryption and
                    // as given, so either stored form is accepted.
                    if (user.Password != new TelretiaEncrypter().Encrypt(passwordRequest.oldPassword) && user.Password != passwordRequest.oldPassword)
                    {
                        return BadRequest(new ErrorResultView("Invalid Details", "Credentials provided are incorrect"));
                    }
                    user.UpdatePassword(passwordRequest.newPassword);
                }
            }

            // One save serves every branch; the 403 and 400 returns above skip it, so a refused
            // request writes nothing.
            await _ixdero.SaveChangesAsync();
            return NoContent();
        }
    }
}
