/*
 * Returns the user profile records for one yard. The request is first authorized for read on the
 * Profiles table of that yard. Then the yard's weighing database is opened through DBAccess, and
 * the authorization result shapes the profiles query before it runs.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Linq;

namespace PelraRio.Controllers.Telretia.v1
{
    /// <summary>
    /// API for handling User Profiles - Typically based on the WeighingSystemContext.Profiles
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Route("api/scaleit/v1/UserProfiles")]
    public class ScaleitUserProfilesController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _ixdero;

        /// <summary>
        /// Built over the injected settings context; its Authorize result filters the profile
        /// query.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        /// <param name="ixdero">iW8SettingsSecurity database - Passed in by the DI</param>
        public ScaleitUserProfilesController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero);

        }

        [HttpGet("{yardid}")]
        public IActionResult GetUserProfiles([FromRoute]int yardid)
        {
            DBAccess ctx = new DBAccess();

            var checkAccess = _authSvc.Authorize(Request, yardid, typeof(SQL.Databases.WeighingSystem.Profiles), AuthTablePermissions.Read);

            //now get the actual records
            using (SQL.Databases.WeighingSystem.WeighingSystemContext w8Ctx = ctx.GetContext(yardid))
            {

                // FilterQuery shapes the query using the authorization result, and ToList must run
                // inside the using block because the context is disposed when it ends.
                var res = checkAccess.FilterQuery(w8Ctx.Profiles, yardid).ToList();

                return Ok(res);

            }



        }
    }
}
