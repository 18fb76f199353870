using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.Security.Extensions;
using PelraRio.Security.WeighingSystem;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/users/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaUsersController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;
        private readonly iW8SettingsSecurityContext _iw8Ctx;

        public TelretiaUsersController(iW8SettingsSecurityContext ctx)
        {
            _iw8Ctx = ctx;
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Returns a list of users
        /// </summary>
        /// <param name="yardid"></param>
        /// <response code="200">Returns a list of all users within the yard</response>
        /// <response code="400">Required headers are missing or are invalid</response>
        /// <response code="400">User data is invalid or there is a missing/wrong field in the object</response>
        /// <response code="401">User credentials are missing or invalid</response>
        /// <response code="403">User is not authorized to access the endpoint</response>
        /// <response code="500">There has been an error while processing the request</response>

        [HttpGet("{yardid}", Name = "GetUsers")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUsers([FromRoute]int yardid, [FromQuery]string search = null,[FromQuery] bool showDeleted = false)
        {
            // The caller needs read permission on the Users table for this yard.
            AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(Users), AuthTablePermissions.Read);
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}

            using (var _context = new DBAccess().GetContext(yardid))
            {
                var result = _context.Users.AsQueryable();
                // By default soft-deleted users are hidden. The != true test keeps rows whose
                // RecordDeleted is null as well as false.
                if (!showDeleted)
                {
                    result = result.Where(opt => opt.RecordDeleted != true);
                }
                if (!string.IsNullOrEmpty(search))
                {

                    // The term is upper-cased once so the comparisons below are case-insensitive.
                    search = search.ToUpper();
                    // AsEnumerable loads the rows filtered so far into memory. The search and the
                    // FilterQuery after it then run on the client rather than in SQL. Id is
                    // matched on its decimal text, so "12" finds ids 12, 112 and 120.
                    result = result.AsEnumerable().Where(
                        usr =>
                        usr.Name.ToUpper().Contains(search) ||
                        usr.Id.ToString().Contains(search) ||
                        (usr.Remarks?.ToUpper().Contains(search) ?? false) ||
                        (usr.Email?.ToUpper().Contains(search) ?? false)
                        ).AsQueryable();
                }
                var usersResult = authResult.FilterQuery(result, yardid)
                    .ToList();
                // The password is cleared on the loaded entities so it is never serialized. No
                // save follows, so the stored value is untouched.
                foreach (var usr in usersResult)
                {
                    usr.Password = null;
                }
                return Ok(usersResult);
            }
        }

        /// <summary>
        /// Adds a new user
        /// </summary>
        /// <param name="yardid">ID of the yard. Required header</param>
        /// <param name="user"></param>
        /// <response code="201">Returns a newly added user</response>
        /// <response code="400">Required headers are missing or are invalid</response>
        /// <response code="400">Unit headers are missing</response>
        /// <response code="400">User is already created</response>
        /// <response code="400">The yard does not have available seats</response>
        /// <response code="401">User credentials are missing or invalid</response>
        /// <response code="403">User is not authorized to access the endpoint</response>
        /// <response code="500">There has been an error while processing the request</response>

        [HttpPost("{yardid}")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> CreateUser([FromRoute]int yardid, [FromBody]CreateW8UserRequest user)
        {
            AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(Users), AuthTablePermissions.Create);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            //new value
            user.RecordCreated = DateTime.UtcNow;
            user.RecordEdited = DateTime.UtcNow;
            user.RecordDeleted = false;
            // Permission flags the client leaves null get these defaults. An explicit false is
            // kept.
            user.AllowUserToFinishTickets = user.AllowUserToFinishTickets ?? true;
            user.AllowManualWeightEntry = user.AllowManualWeightEntry ?? true;
            user.AllowUserToReprintChecks = user.AllowUserToReprintChecks ?? false;
            user.AllowUserToViewFinishedTickets = user.AllowUserToViewFinishedTickets ?? true;
            user.AllowManualPriceAdjustments = user.AllowManualPriceAdjustments ?? true;
            user.SendPriceChangeNotification = user.SendPriceChangeNotification ?? false;
            // AuthenticateUser compares against this same Encrypt output. Both actions must use
            // the same W8Security transform or existing users can no longer log in.
            user.Password = new W8Security().Encrypt(user.Password);
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Names are unique case-insensitively, so "Admin" and "ADMIN" collide.
                var existingUsers = _context.Users.Any(opt => opt.Name.ToUpper() == user.Name.ToUpper());

                if (existingUsers)
                {
                    return BadRequest(new { message = "User with name " + user.Name + " already exists" });
                }
                // The user with Id 1 serves as the template for UI settings. If no such user
                // exists, the new user's Uisettings stays null.
                var iw8UIconfigUser = _context.Users.FirstOrDefault(opt => opt.Id == 1);
                var userSettings = iw8UIconfigUser?.Uisettings;
                Users dbUser = new Users() { Uisettings = userSettings};
                //copy matching fields
                var patch = new EntityPatch();
                EntityPatch.CopyLikeFields(dbUser, user);

                // This list is replaced after the field copy, so the user's permissions come only
                // from the profile template below.
                dbUser.ProfilePermissions = new System.Collections.Generic.List<ProfilePermissions>();

                /// add new profile to the new yard
                /// the profile is picked based on the master yard profile for a specific user
                var profilesTemplate = _context.ProfilePermissions.Where(opt => opt.ProfileId == user.ProfileId && opt.UserId == null && opt.DepartmentId == null).ToList();
                var departments = _context.Departments.Select(opt => opt.Id).ToList();
                foreach (var department in departments)
                {
                    foreach (var profileTemplatePls in profilesTemplate)
                    {
                        dbUser.ProfilePermissions.Add(
                            new ProfilePermissions()
                            {
                                RecordCreated = DateTime.UtcNow,
                                RecordEdited = DateTime.UtcNow,
                                RecordDeleted = false,
                                ModuleId = profileTemplatePls.ModuleId,
                                ProfileId = profileTemplatePls.ProfileId,
                                DepartmentId = department,
                                Permission = profileTemplatePls.Permission
                            });
                    }
                }

                await _context.Users.AddAsync(dbUser);
                // Saving first gives dbUser the Id that the per-user app settings below are keyed
                // on.
                _context.SaveChanges(authResult, yardid);
		
				var AppMgr = new AppSettingsManager(_context);
                AppMgr.Add("UserRecalculatePrices", false, userId: dbUser.Id);
                AppMgr.Add("SaveUI", true, userId: dbUser.Id);
                AppMgr.Add("UserTransportFix", false, userId: dbUser.Id);
                AppMgr.Add("UserCalculateAsphaltPrices", false, userId: dbUser.Id);
                AppMgr.Add("UserShowExportButton", false, userId: dbUser.Id);
                AppMgr.Add("UserExportFromDate", false, userId: dbUser.Id);
                AppMgr.Add("HidePrices", false, userId: dbUser.Id);
                AppMgr.Add("UserPriceListAdjust", false, userId: dbUser.Id);
                AppMgr.Add("PrintStatus", "1", userId: dbUser.Id);
                AppMgr.Add("UserAllowMerge", false, userId: dbUser.Id);
                AppMgr.Add("AllowCTCIDPrinting", false, userId: dbUser.Id);
                AppMgr.Add("SimpleTabletMode", false, userId: dbUser.Id);

                // The request object, not the stored entity, is echoed back with the encrypted
                // password cleared.
                user.Password = null;
                return StatusCode(201, user);
            }
        }

        /// <summary>
        /// Authenticates a user
        /// </summary>
        /// <param name="yardId">ID of the yard. Required header</param>
        /// <response code="200">New User Token</response>
        /// <response code="400">Required headers are missing or are invalid</response>
        /// <response code="401">User credentials are missing or invalid</response>
        /// <response code="403">User is not authorized to access the endpoint</response>
        /// <response code="500">There has been an error while processing the request</response>
        [HttpPost("{yardId}/Auth")]
        [ProducesResponseType(typeof(UserView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> AuthenticateUser([FromRoute]int yardId,[FromBody]Credentials loginData)
        {

            AuthResult authResult= _authSvc.Authorize(Request, yardId, true);
                using (var _context = new DBAccess(_iw8Ctx).GetContext(yardId))
                {
                    var encrypt = new W8Security();
                    // The supplied password is encrypted and compared as ciphertext. This relies
                    // on Encrypt giving the same output for the same input. The user name match is
                    // case-insensitive.
                    var encryptedPass = encrypt.Encrypt(loginData.Password);
                    var user = _context.Users.FirstOrDefault(user => user.Name.ToUpper() == loginData.Username.ToUpper() && user.Password == encryptedPass);
                    if (user==null)
                    {
                        // An unknown user and a wrong password produce the same response.
                        return BadRequest(new ErrorResultView("Invalid Login", "Login credentials provided to not match any records"));
                    }
                    var loginResult = new UserView(user);
                    return Ok(loginResult);
                }
        }
    }
}
