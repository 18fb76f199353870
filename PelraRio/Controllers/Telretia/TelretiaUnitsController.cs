using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/units/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaUnitsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaUnitsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Returns a list of units
        /// </summary>
        /// <param name="yardid"></param>
        /// <response code="200">Returns a list of all units within the yard</response>
        /// <response code="400">Required headers are missing or are invalid</response>
        /// <response code="400">Unit headers are missing</response>
        /// <response code="401">User credentials are missing or invalid</response>
        /// <response code="403">User is not authorized to access the endpoint</response>
        /// <response code="500">There has been an error while processing the request</response>

        [HttpGet("{yardid}", Name = "GetUnits")]
        [ProducesResponseType(typeof(UnitView),200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public ActionResult<UnitView> GetUnits(int yardid)
        {
            // Authorization runs before the model-state check. Its result is needed below to limit
            // the units to those the caller may see in this yard.
            AuthResult authResult = _authSvc.Authorize(Request, yardid,true);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Each request opens its own context for the given yard's database and disposes it
            // when the block ends.
            using (var _context = new DBAccess().GetContext(yardid))
            {
                var Units = authResult.FilterQuery(_context.Units, yardid);
                // ToList runs the query inside the using block. A lazy query returned from here
                // would be enumerated after the context is disposed.
                var response = Units.Select(unit => new UnitView(unit)).ToList();
                return Ok(response);
            }
        }
    }
}
