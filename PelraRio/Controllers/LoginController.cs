/*
 * Handles username and password login for non-customer accounts. A session is created through the
 * authorization service, and customer accounts have that session removed and are rejected. The
 * user record is then loaded with its locations, settings, companies and permissions, and the
 * locations are narrowed by the request's origin header. Departments for each remaining location
 * are read from that location's own database context, a default company and location are picked,
 * and a script key is chosen from a chain of less and less specific keys. Everything is returned
 * as a one-element list of login results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.Security.Models;
using PelraRio.Security.Exceptions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Models.View;
using PelraRio.SQL;

namespace PelraRio.Controllers
{
    [Route("api/login")]
    [ApiExplorerSettings(GroupName = "TelretiaGeneral", IgnoreApi=true)]
    [Produces("application/json")]
    public class LoginController : Controller
    {
        private readonly iW8SettingsSecurityContext _context;
        private readonly TelretiaAuthorization _authSvc;
        /// <summary>
        /// Login constructor
        /// </summary>
        /// <param name="context"></param>
        public LoginController(iW8SettingsSecurityContext context)
        {
            _context = context;
            // The authorization service shares this controller's settings context, so session
            // creation and the user lookups below read the same database.
            _authSvc = new TelretiaAuthorization(context, null);
        }

        /// <summary>
        /// Username Password Login
        /// </summary>
        /// <param name="sessionRequest">Username and Password</param>
        /// <response code="200">Login Result</response>   
        [HttpPost]
        [ProducesResponseType(typeof(LoginResultView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(AuthResult), (int)HttpStatusCode.Unauthorized)]
        public async Task<IActionResult> Post([FromBody] Credentials sessionRequest)
        {
            // The session is created before the account type is known, which is why a customer
            // login has to undo it below.
            AuthResult newSessionResult = await _authSvc.CreateNewSessionAsync(sessionRequest, Request);
            if (newSessionResult.AuthedAccount.AccountType == AccountType.customer)
            {
                // Removing the session before throwing means a rejected customer login leaves no
                // usable session key behind.
                _authSvc.RemoveSession(newSessionResult.SessionKey);
                throw new SessionInvalidException("Invalid User Credentials");
            }

            // Non-customer accounts are expected to wrap an IW8Users. With any other type the
            // as-cast yields null and reading Id throws.
            int userAccountId = (newSessionResult.AuthedAccount.Account as IW8Users).Id;
            // The user is loaded untracked, so the default company and location written into its
            // settings below change only the in-memory object used to build the response. Nothing
            // here saves them.
            IW8Users dbUser = _context.IW8Users.AsNoTracking().Include(opt => opt.Locations).ThenInclude(opt => opt.Location)
                .Include(opt => opt.UserSettings).Include(opt => opt.Companies).ThenInclude(opt => opt.Company).Include(opt => opt.Permissions)
                .FirstOrDefault(opt => opt.Id == userAccountId);

            //getting locations
            List<IW8Locations> locations = RestrictLocationAccess(dbUser.Locations.Select(l => l.Location).ToList());
            // Keyed by location id. A location whose context comes back null gets no entry, and
            // its Departments in the response is then null rather than empty.
            Dictionary<int, LoginResultDepartments[]> locationDepartments = new Dictionary<int, LoginResultDepartments[]>();

            locations.ForEach((l) =>
            {
                // Each location has its own database, reached through a context resolved from the
                // settings context by location id. The using block disposes each one after its
                // departments are read.
                using (var ctx = new DBAccess(_context).GetContext(l.Id))
                {
                    if (ctx != null)
                    {
                        try
                        {
                            // Auth filters from the new session limit which departments this user
                            // sees at this location.
                            var dpts = ctx.Departments.ApplyAuthFilters(newSessionResult, l.Id).AsQueryable();
                            // The query runs at ToArray, inside the try. A database failure at one
                            // location therefore lands in the catch and doesn't fail the whole
                            // login. A null RecordDeleted is reported as false.
                            locationDepartments.Add(l.Id, dpts.Select(d => new LoginResultDepartments()
                            {
                                W8CompanyID = d.CompanyId,
                                DepartmentID = d.Id,
                                Name = d.Name,
                                RecordDeleted = d.RecordDeleted ?? false
                            }).ToArray());
                        }
                        catch
                        {
                            // On any error the location still gets an entry, an empty array, so
                            // the client sees no departments there.
                            locationDepartments.Add(l.Id, new List<LoginResultDepartments>().ToArray());
                        }
                    }
                }
            });

            //Set the default Company and Location if however it wasn't already saved. We do it this way so the UI doesn't need to deal with this federation stuff, cause it doesn't work well.
            int? defaultCompanyId = dbUser.UserSettings.FirstOrDefault()?.DefaultCompanyId;
            // The saved default is kept only when it is set, non-zero and still one of the user's
            // companies. Otherwise the first company is used. For example, saved 7 with
            // memberships 3 and 5 gives 3.
            if (defaultCompanyId == null || defaultCompanyId == 0 || !dbUser.Companies.Any(comp => comp.CompanyId == defaultCompanyId))
            {
                defaultCompanyId = dbUser.Companies.FirstOrDefault()?.CompanyId;
                if (dbUser.UserSettings.FirstOrDefault() != null)
                    dbUser.UserSettings.FirstOrDefault().DefaultCompanyId = defaultCompanyId;
            }
            int? defaultLocationId = dbUser.UserSettings.FirstOrDefault()?.DefaultLocationId;
            // Checked against the origin-restricted list. A saved location that the origin filter
            // removed is replaced by the first remaining location, or null if none remain.
            if (defaultLocationId == null || defaultLocationId == 0 || !locations.Any(loc => loc.Id == defaultLocationId))
            {
                defaultLocationId = locations.FirstOrDefault()?.Id;
                if (dbUser.UserSettings.FirstOrDefault() != null)
                    dbUser.UserSettings.FirstOrDefault().DefaultLocationId = defaultLocationId;
            }

            IW8Companies dbComp = dbUser.Companies.FirstOrDefault(c => c.CompanyId == defaultCompanyId)?.Company;
            // Looked up in the user's full location list. The chosen id came from the restricted
            // list, which is a subset, so any non-null id is found here.
            IW8Locations dbLoc = dbUser?.Locations.FirstOrDefault(l => l.LocationId == defaultLocationId)?.Location;

            // Each company lists only the restricted locations whose CompanyId matches it, each
            // with its departments from the map built above.
            LoginResultView results = new LoginResultView()
            {
                Username = dbUser.Email,
                RecordDeleted = dbUser.RecordDeleted,
                CompanyID = defaultCompanyId,
                LocationID = defaultLocationId,
                DepartmentID = dbUser?.UserSettings?.FirstOrDefault()?.DefaultDepartmentId,
                CompanyName = dbComp?.Name,
                LocationName = dbLoc?.Name,
                MediaPath = dbLoc?.Cdnurl,
                ScriptKey = FindKey(dbUser.Email, defaultLocationId, defaultCompanyId, dbUser?.UserSettings?.FirstOrDefault()?.CustomerPortalAccountID, _context),
                CustomerPortalAccountID = dbUser?.UserSettings?.FirstOrDefault()?.CustomerPortalAccountID,
                SessionKey = newSessionResult.SessionKey,
                Companies = dbUser.Companies.Select(c => new LoginResultComany()
                {
                    UserID = dbUser.Id,
                    RecordDeleted = c.Company.RecordDeleted,
                    CompanyID = c.CompanyId,
                    CompanyName = c.Company?.Name,
                    Locations = locations.Where(loc => loc.CompanyId == c.CompanyId).Select(l => new LoginResultLocation()
                    {
                        CompanyID = l.CompanyId,
                        RecordDeleted = l.RecordDeleted,
                        UserID = dbUser.Id,
                        LocationID = l.Id,
                        LocationName = l.Name,
                        MediaPath = l.Cdnurl,
                        iW8Type = l.iW8Type,
                        Departments = locationDepartments.FirstOrDefault((opt) => opt.Key == l.Id).Value?.ToList(),
                    }).ToList()
                }).ToList()
            };
            // The single result is wrapped in a list.
            return Ok(new List<LoginResultView>() { results });
        }
        /// <summary>
        /// When the origin header is missing or empty, or contains a fixed portal host fragment,
        /// only Finisher-type locations are kept. Any other origin gets the list unchanged.
        /// </summary>
        private List<IW8Locations> RestrictLocationAccess(List<IW8Locations> locations)
        {
            string origin = Request.Headers["origin"];
            if (string.IsNullOrEmpty(origin) || origin.Contains("ixdero.portal.example"))
            {
                locations = locations.Where(location => location.iW8Type == iW8Type.Finisher).ToList();
            }

            return locations;
        }
        /// <summary>
        /// Tries keys from most to least specific and returns the first one found in IW8Scripts.
        /// The returned value is the matched key itself. Every lookup needs both locID and cID, so
        /// if either is null the result goes straight to the default. For example, location 4,
        /// company 2 and portal 9 try "{email}-4-2-9-portal", "4-2-9-portal", "2-9-portal",
        /// "{email}-4-2-portal", "4-2-portal", "2-portal", then the portal default.
        /// </summary>
        private string FindKey(string email, int? locID, int? cID, int? portalID, iW8SettingsSecurityContext ctx)
        {
            string scriptKey = string.Empty;
            //Portal Only Keys start
            if (portalID != null)
            {
                if (locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{email}-{locID}-{cID}-{portalID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{locID}-{cID}-{portalID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{cID}-{portalID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    // Keys with the portal id have all missed by this point, so the search drops
                    // the portal id but keeps the "-portal" suffix.
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{email}-{locID}-{cID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{locID}-{cID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{cID}-portal").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                // Portal accounts never fall through to the standard keys. Their last resort is
                // the portal default.
                scriptKey = string.IsNullOrEmpty(scriptKey) ? "default-portal-script" : scriptKey;
                //Portal Only Keys end
            }
            else //Standard keys start
            {
                // Without a portal account the chain is "{email}-loc-comp", then "loc-comp", then
                // the bare company id, then the standard default.
                if (locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{email}-{locID}-{cID}").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{locID}-{cID}").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                if (string.IsNullOrEmpty(scriptKey) && locID != null && cID != null)
                {
                    scriptKey = ctx.IW8Scripts.Where(m => m.ScriptKey == $"{cID}").Select(opt => opt.ScriptKey).FirstOrDefault();
                }
                scriptKey = string.IsNullOrEmpty(scriptKey) ? "default-script" : scriptKey;
            }
            //Standard keys end
            return scriptKey;
        }
    }
}
