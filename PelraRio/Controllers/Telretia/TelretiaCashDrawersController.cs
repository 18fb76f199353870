/*
 * Returns the cash drawers of one yard as CashDrawer entities rather than view objects. It follows
 * the same sequence as the other yard endpoints: authorize read access to CashDrawer, answer 400
 * on invalid model state, open the yard's context and apply the authorization filters to the
 * table.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Authorization;
using static Microsoft.AspNetCore.Http.StatusCodes;
using PelraRio.Security.Extensions;
using PelraRio.SQL;

namespace PelraRio.Controllers.Telretia
{
    [Produces("application/json")]
    [FormatFilter]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Route("api/telretia/v1/cashdrawers/")]
    public class TelretiaCashDrawersController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaCashDrawersController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Gets all cash drawers available for a facility.
        /// </summary>
        /// <param name="yardid" example="1234">
        /// Duplicate-Safe ID for Yard
        /// </param>
        [HttpGet("{yardid}", Name = "GetCashDrawers")]
        [ProducesResponseType(typeof(CashDrawer), Status200OK)]
        [ProducesResponseType(Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), Status403Forbidden)]
        public async Task<ActionResult<IEnumerable<CashDrawer>>> GetCashDrawer(int yardid)
        {
            // The returned security object drives the row filtering further down, so this call
            // must come before the query is built.
            var apiSecurity = _authSvc.Authorize(Request, yardid, typeof(CashDrawer), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardid);
            // ToList materializes the rows before the using declaration disposes the context;
            // returning the unevaluated query would leave it to run against a disposed context.
            return ctx.CashDrawer.ApplyAuthFilters(apiSecurity, yardid).ToList();
        }
    }
}
