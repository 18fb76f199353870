/*
 * Serves user records for one yard's database: listing with search and paging, fetching one,
 * creating, soft deleting, updating, checking a login, resetting a password, and listing profiles.
 * Each action first calls _authSvc.Authorize with the request and the route's yardId, then opens
 * that yard's context through DBAccess inside a using block, so the context is disposed when the
 * action returns or throws. The get, delete, update and password reset actions also call
 * HasObjectPermission on the loaded record before reading or changing it. Passwords go through
 * W8Security.Encrypt on create, reset and login, so stored values and login comparisons are both
 * in encrypted form.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.ExtendedModels;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.Security.Models;
using PelraRio.Security.WeighingSystem;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v2 {
    /// <summary>
    /// The route carries yardId, so every action receives it and uses the same value to choose both
    /// the authorization scope and the database it opens.
    /// </summary>
    [ApiController]
    [Route("/api/Telretia/v2/{yardId}/Users")]
    [Produces("application/json")]
    [ApiExplorerSettings(IgnoreApi = true, GroupName = "General_V2")]
    public class UsersController : ControllerBase {
        /// <summary>
        /// The settings and security context; it is handed to DBAccess in every action to open the
        /// per-yard context, and to the authorization service.
        /// </summary>
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Only the settings context is injected; the authorization service is built here rather
        /// than injected, so each controller instance gets its own.
        /// </summary>
        public UsersController(iW8SettingsSecurityContext iw8Ctx) {
            _iw8Ctx = iw8Ctx;
            // Given the same context and a null IMemoryCache.
            _authSvc = new TelretiaAuthorization(iw8Ctx, (IMemoryCache)null);
        }

        /// <summary>
        /// Obtain a list of all users in provided yard
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<UserView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUsers(
            [FromRoute] int yardId,
            [FromQuery] string? search = null,
            [FromQuery] bool showDeleted = false,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50
        ) {
            //Attempt to authorize Telretia OAuth token nd session permissions
            var authResult = _authSvc.Authorize(Request, yardId, typeof(Users), AuthTablePermissions.READ);
            // This check runs after Authorize, so the authorization call is made even for a
            // request whose query values failed to bind.
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }
            // A fresh per-yard context is opened for this request and disposed at the end of the
            // block.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Base Query. Extend as needed from here.
                IQueryable<Users> qry = context.Users.Include(user => user.Profile);
                // Rows are kept when the flag is not true, so a null flag, if the column allows
                // one, also counts as not deleted.
                if (!showDeleted) {
                    qry = qry.Where(opt => opt.RecordDeleted != true);
                }
                // Null and empty search both skip filtering; otherwise the term is upper-cased
                // once so each comparison below is case-insensitive.
                if (!string.IsNullOrEmpty(search)) {
                    search = search.ToUpper();
                    // AsEnumerable loads the rows matched so far (with profiles) into memory so
                    // the ToUpper, ToString and null-conditional checks run in C#; AsQueryable
                    // wraps the result back so FilterQuery still receives an IQueryable. Example:
                    // search "12" matches ids 12, 112 and 120, and any name, remark or email
                    // containing "12".
                    qry = qry.AsEnumerable()
                        .Where(usr =>
                            usr.Name.ToUpper().Contains(search)
                            || usr.Id.ToString().Contains(search)
                            || (usr.Remarks?.ToUpper().Contains(search) ?? false)
                            || (usr.Email?.ToUpper().Contains(search) ?? false)
                        )
                        .AsQueryable();
                }
                // FilterQuery applies the session's restrictions to the query; ToList materializes
                // it so the count and the paging below both work on the same list.
                var queryResults = authResult.FilterQuery(qry, yardId).ToList();
                // TotalResults is the count before paging. Page 3 with pageSize 50 skips 100 and
                // takes up to 50; a page below 1 gives a negative skip, which LINQ treats as
                // skipping nothing.
                var results = new SearchResultsView<UserView> {
                    MetaData = new ResultsMetaView() {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = queryResults.Count()
                    },
                    Results = queryResults.Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .Select(usr => {
                            return new UserView(usr);
                        })
                        .ToArray(),
                };
                // RecordsReturned is the actual page length: smaller than PageSize on the last
                // page and 0 past the end.
                results.MetaData.RecordsReturned = results.Results.Length;
                return Ok(results);
            }
        }

        /// <summary>
        /// Retrieve a user by provided Id
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUser(
            [FromRoute] int yardId,
            [FromRoute] int id
        ) {
            //Attempt to authorize Telretia OAuth token nd session permissions
            var authResult = _authSvc.Authorize(Request, yardId, typeof(Users), AuthTablePermissions.READ);
            // Authorize only checks type-level READ; the record-level check happens after the user
            // is loaded.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Search database for record with matching Id
                var user = context.Users.Include(user => user.Profile)
                    .FirstOrDefault(users => users.Id == id);

                //Validate we found a record with reqeusted Id
                if (user == null) {
                    // Thrown rather than returned; the response attributes list 404 for this case.
                    throw new EntityNotFoundException($"Unable to locate user id {id}");
                }

                //Validate session has permission to view the requested record
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.READ, yardId)) {
                    // A session allowed to read users in general can still be refused this
                    // particular record.
                    throw new InsufficientPermissionsException("Current session does not have permission to view the requested object");
                }

                //Use the extended model to mask the obejct that is being returned
                var masker = new W8UserEx(context);
                // UserView is built from the masker cast back to Users, not from the loaded entity
                // directly.
                masker.SetDbModel(user);

                //Return the masked result
                return Ok(new UserView((Users)masker));
            }
        }

        /// <summary>
        /// Create a new user
        /// </summary>
        [HttpPost]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> CreateUser(
            [FromRoute] int yardId,
            [FromBody] CreateW8UserRequest user
        ) {
            // Requires CREATE permission on the Users type.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(Users), AuthTablePermissions.CREATE);
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }
            //Set any default values that we do not want to allow to be set from the request body
            user.RecordCreated ??= DateTime.UtcNow;
            user.RecordEdited ??= DateTime.UtcNow;
            // Set unconditionally, unlike the ??= defaults around it, which keep any value the
            // caller sent; a new user is therefore never stored as deleted.
            user.RecordDeleted = false;
            user.AllowUserToFinishTickets ??= true;
            user.AllowManualWeightEntry ??= true;
            user.AllowUserToReprintChecks ??= false;
            user.AllowUserToViewFinishedTickets ??= true;
            user.AllowManualPriceAdjustments ??= true;
            user.SendPriceChangeNotification ??= false;
            // Encrypted before the request is copied to the entity, so only the encrypted form
            // reaches dbUser.
            user.Password = new W8Security().Encrypt(user.Password);

            using (var _context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                // Names are compared upper-cased and with no RecordDeleted filter, so "bob" is
                // rejected if "BOB" exists, even as a deleted record.
                if (_context.Users.Any(opt => opt.Name.ToUpper() == user.Name.ToUpper())) {
                    return BadRequest(new { Message = $"User with name {user.Name} already exists" });
                }
                // UI settings are taken from the user with Id 1 when that row exists; otherwise
                // they start as null.
                var dbUser = new Users() {
                    Uisettings = _context.Users.FirstOrDefault(opt => opt.Id == 1)?.Uisettings,
                };
                // Copies the request's values onto the new entity after the Uisettings initializer
                // has run.
                EntityPatch.CopyLikeFields(dbUser, user);
                // Replaced after the copy, so the permission list is always built from the profile
                // template below.
                dbUser.ProfilePermissions = new List<ProfilePermissions>();
                // Template rows are the profile's permissions that belong to no user and no
                // department.
                var profilePerms = _context.ProfilePermissions.Where(opt => opt.ProfileId == user.ProfileId && opt.UserId == null && opt.DepartmentId == null).ToList();
                var deptIds = _context.Departments.Select(opt => opt.Id).ToList();
                // One copy of every template row is made per department: 3 departments and 4
                // template rows give 12 rows. The rows reach this user through dbUser's collection
                // rather than a UserId set here.
                foreach (var deptId in deptIds) {
                    foreach (var perm in profilePerms) {
                        dbUser.ProfilePermissions.Add(new ProfilePermissions() {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ModuleId = perm.ModuleId,
                            ProfileId = perm.ProfileId,
                            DepartmentId = deptId,
                            Permission = perm.Permission
                        });
                    }
                }
                await _context.Users.AddAsync(dbUser);
                // The save assigns dbUser.Id, which every AppSettingsManager call below needs, so
                // the settings must follow it.
                _context.SaveChanges(authResult, yardId);
                // Defaults for the per-user settings written through AppSettingsManager; as above,
                // ??= keeps any value the caller sent.
                user.UserRecalculatePrices ??= false;
                user.SaveUI ??= true;
                user.UserTransportFix ??= false;
                user.UserCalculateAsphaltPrices ??= false;
                user.UserShowExportButton ??= false;
                user.UserExportFromDate ??= false;
                user.HidePrices ??= false;
                user.UserPriceListAdjust ??= false;
                user.PrintStatus ??= true;
                user.UserAllowMerge ??= false;
                user.AllowCTCIDPrinting ??= false;
                user.SimpleTabletMode ??= false;
                var appMgr = new AppSettingsManager(_context);
                appMgr.Add("UserRecalculatePrices", user.UserRecalculatePrices, null, null, dbUser.Id);
                appMgr.Add("SaveUI", user.SaveUI, null, null, dbUser.Id);
                appMgr.Add("UserTransportFix", user.UserTransportFix, null, null, dbUser.Id);
                appMgr.Add("UserCalculateAsphaltPrices", user.UserCalculateAsphaltPrices, null, null, dbUser.Id);
                appMgr.Add("UserShowExportButton", user.UserShowExportButton, null, null, dbUser.Id);
                appMgr.Add("UserExportFromDate", user.UserExportFromDate, null, null, dbUser.Id);
                appMgr.Add("HidePrices", user.HidePrices, null, null, dbUser.Id);
                appMgr.Add("UserPriceListAdjust", user.UserPriceListAdjust, null, null, dbUser.Id);
                // PrintStatus is passed as the string "1" or "0" while the other settings are
                // passed as their bool values; .Value is safe because of the default set above.
                appMgr.Add("PrintStatus", user.PrintStatus.Value ? "1" : "0", null, null, dbUser.Id);
                appMgr.Add("UserAllowMerge", user.UserAllowMerge, null, null, dbUser.Id);
                appMgr.Add("AllowCTCIDPrinting", user.AllowCTCIDPrinting, null, null, dbUser.Id);
                appMgr.Add("SimpleTabletMode", user.SimpleTabletMode, null, null, dbUser.Id);

                // Cleared before the request object itself is echoed back as the 201 body, so the
                // encrypted password is not returned.
                user.Password = null;
                return StatusCode(201, user);
            }
        }

        /// <summary>
        /// Delete a user by provided user Id
        /// </summary>
        [HttpDelete("{userId}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult DeleteUser(
            [FromRoute] int yardId,
            [FromRoute] int userId
        ) {
            // Requires DELETE permission on the type, then again on the record below.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(Users), AuthTablePermissions.DELETE);

            // The row is loaded with tracking so the flag change below is detected on save.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Search database for record with matching Id
                var user = context.Users.FirstOrDefault(usr => usr.Id == userId);

                //Validate we found a record with reqeusted Id
                if (user == null) {
                    // A user already flagged as deleted is still found here, so deleting it again
                    // succeeds with 204.
                    throw new EntityNotFoundException($"Unable to locate user by id {userId}");
                }

                //Validate session has permission to view the requested record
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.DELETE, yardId)) {
                    throw new InsufficientPermissionsException("Session does not have permissions to delete the specified entity");
                }

                //Flag the record as deleted and save
                user.RecordDeleted = true;
                // A soft delete: the row stays in the table with RecordDeleted set to true.
                context.SaveChanges();
                return NoContent();
            }
        }

        /// <summary>
        /// Alter an existing user and return the updated result
        /// </summary>
        [HttpPut("{userId}")]
        [ProducesResponseType(typeof(UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult UpdateUser(
            [FromRoute] int yardId,
            [FromRoute] int userId,
            [FromBody] ModifyW8UserRequest userRequest
        ) {
            //Attempt to authorize Telretia OAuth token nd session permissions
            var authResult = _authSvc.Authorize(Request, yardId, typeof(Users), AuthTablePermissions.UPDATE);

            // Unlike the other actions, binding errors are wrapped in ErrorResultView here.
            if (!ModelState.IsValid) {
                return BadRequest(new ErrorResultView(ModelState));
            }

            // Declared outside the using block so it can be returned after the context is
            // disposed.
            UserView result = null;
            // The user is read with AsNoTracking so the instance attached later is the only one
            // the context tracks.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Search database for record with matching Id
                var user = context.Users.AsNoTracking()
                    .FirstOrDefault(user => user.Id == userId);

                //Validate we found a record with reqeusted Id
                if (user == null) {
                    throw new EntityNotFoundException($"Unable to locate user by id {userId}");
                }

                //Validate session has permission to update the requested record
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.UPDATE, yardId)) {
                    throw new InsufficientPermissionsException("Session does not have sufficient permissions to complete the request");
                }

                //Set edited datetime to now
                userRequest.RecordEdited ??= DateTime.UtcNow;

                //Use the extended model to mask the obejct that will be updated
                var masker = new W8UserEx(context);
                // The masker wraps the loaded row so the request's fields are applied through
                // W8UserEx rather than directly onto the entity.
                masker.SetDbModel(user);

                //Patch any fields we have marked on the request
                EntityPatch.CopyLikeFields(masker, userRequest);

                // The response is built from the patched values before the save runs; if the save
                // throws, no response is returned.
                result = new UserView((Users)masker);

                //Detach our previous instance from the context and reset it's state so it will update on save
                user = masker.GetDbModel();
                // The model taken back from the masker is attached and marked Modified, so every
                // column is written, including those the request left unchanged, which keep their
                // loaded values.
                context.Attach(user);
                context.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                // Id is excluded from the update so the key cannot change through the request.
                context.Entry(user).Property(user => user.Id).IsModified = false;
                context.SaveChanges();
            }
            return Ok(result);
        }

        /// <summary>
        /// Authenticate user credentials provided while returning user profile
        /// </summary>
        [HttpPost("Auth")]
        [ProducesResponseType(typeof(UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult AuthenticateUser(
            [FromRoute] int yardId,
            [FromBody] Credentials loginData
        ) {
            // This Authorize overload takes no table or permission, unlike the CRUD actions.
            var authResult = _authSvc.Authorize(Request, yardId, true);
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Encrypt provided password before trying to find a matching user record
                var sec = new W8Security();
                // The lookup compares encrypted strings, so a login matches only if Encrypt gives
                // the same output for the same password it gave when the password was stored.
                var encryptedPass = sec.Encrypt(loginData.Password);

                //Search database for record with matching Id
                var user = context.Users.FirstOrDefault(user => user.Name.ToUpper() == loginData.Username.ToUpper() && user.Password == encryptedPass);

                //Validate we found a record with reqeusted Id
                if (user == null) {
                    // The same message is returned whether the name or the password failed to
                    // match.
                    return BadRequest(new ErrorResultView("Invalid Login", "Login credentials provided to not match any records", null));
                }
                // Built from the raw entity, unlike GetUser, which goes through W8UserEx.
                return Ok(new UserView(user));
            }
        }

        /// <summary>
        /// Provided path user by Id, set a new password for that user
        /// </summary>
        [HttpPost("{userId}/Password")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult ResetUserPassword(
            [FromRoute] int yardId,
            [FromRoute] int userId,
            [FromBody] ResetW8UserPasswordRequest resetPasswordReqeust
        ) {
            //Attempt to authorize Telretia OAuth token nd session permissions
            var authResult = _authSvc.Authorize(Request, yardId, true);
            // The row is loaded with tracking so the password change is picked up by SaveChanges.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                //Search database for record with matching Id
                var user = context.Users.FirstOrDefault(user => user.Id == userId);

                //Validate we found a record with reqeusted Id
                if (user == null) {
                    throw new EntityNotFoundException($"Unable to locate user by id {userId}");
                }

                //Validate session has permission to view the requested record
                if (!authResult.HasObjectPermission(user, AuthTablePermissions.UPDATE, yardId)) {
                    // Although Authorize is called without a table permission, the record itself
                    // must allow UPDATE.
                    throw new InsufficientPermissionsException("Session does not have sufficient permissions to complete the request");
                }

                //Encrypt provided password before saving it to the user record
                var sec = new W8Security();
                // Stored in the same encrypted form that AuthenticateUser compares against.
                user.Password = sec.Encrypt(resetPasswordReqeust.Password);
                context.SaveChanges();
            }
            return NoContent();
        }

        /// <summary>
        /// Retrieve a list of all user profiles in provided yard
        /// </summary>
        [HttpGet("Profiles")]
        [ProducesResponseType(typeof(SearchResultsView<UserView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUserProfiles(
            [FromRoute] int yardId,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50
        ) {
            // Uses the same Authorize overload as the login action; no per-profile permission
            // check follows.
            var authResult = _authSvc.Authorize(Request, yardId, true);
            // This instance only supplies MetaData; it is replaced by the object built below.
            var results = new SearchResultsView<UserProfileView>();
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId)) {
                // Each profile is loaded with its permissions and their modules so UserProfileView
                // can read them.
                var qry = context.Profiles
                    .Include(profile => profile.ProfilePermissions)
                        .ThenInclude(perm => perm.Module)
                    .AsQueryable();
                // Count runs as its own query over all profiles before paging.
                results.MetaData = new ResultsMetaView() {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = qry.Count()
                };
                // Paging is applied to the query, so only the requested page of profiles is
                // loaded: page 2 with pageSize 50 skips 50 and takes up to 50.
                results = new SearchResultsView<UserProfileView> {
                    MetaData = results.MetaData,
                    Results = qry.Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .Select(profile => new UserProfileView(profile))
                        .ToArray(),
                };
                // Set after the array is built, so it equals the real page length, which is 0 for
                // a page past the end.
                results.MetaData.RecordsReturned = results.Results.Length;
            }
            return Ok(results);
        }
    }
}
