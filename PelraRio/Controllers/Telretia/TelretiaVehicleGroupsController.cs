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
    [Route("api/telretia/v1/vehiclegroups/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaVehicleGroupsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaVehicleGroupsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Returns a list of vehicleGroups
        /// </summary>
        /// <param name="yardid"></param>
        /// <response code="200">Returns a list of all vehicle groups</response>
        /// <response code="400">Required headers are missing or are invalid</response>
        /// <response code="401">User credentials are missing or invalid</response>
        /// <response code="403">User is not authorized to access the endpoint</response>
        /// <response code="500">There has been an error while processing the request</response>

        [HttpGet("{yardid}", Name = "GetVehicleGroups")]
        [ProducesResponseType(typeof(VehicleGroupView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetVehicleGroups(int yardid)
        {
            // The caller needs read permission on the VehicleGroups table for this yard. The
            // returned result also scopes the query below.
            AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(VehicleGroups), Security.AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Each request opens its own context for the yard's database and disposes it when the
            // block ends.
            using (var _context = new DBAccess().GetContext(yardid))
            {
                var vehicleGroups = authResult.FilterQuery(_context.VehicleGroups, yardid);
                // ToList materializes the groups before the context is disposed. A lazy query
                // would be enumerated after disposal.
                var response = vehicleGroups.Select(vehiclegroup => new VehicleGroupView(vehiclegroup)).ToList();
                return Ok(response);
            }
        }
    }
}
