/*
 * Returns every vehicle type of one yard that the caller's authorization result lets through,
 * after a read check on the VehicleTypes table at that yard.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/vehicletypes/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaVehicleTypesController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaVehicleTypesController(iW8SettingsSecurityContext ctx)
        {
            this._authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        ///     Gets the vehicle types of a yard.
        /// </summary>
        /// <param name="yardid">The yard.</param>
        [HttpGet("{yardid}", Name = "GetVehicleTypes")]
        [ProducesResponseType(typeof(VehicleTypeView[]), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public ActionResult<VehicleTypeView[]> GetVehicleTypes(
            [FromRoute] int yardid)
        {
            // The yard id from the route is the location authorized here, and below it also picks
            // the database and is passed to FilterQuery.
            var authResult = _authSvc.Authorize(Request, locationId: yardid, table: typeof(VehicleTypes), requestedPerms: AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The using declaration disposes the yard context when the method returns, and the
            // braces below only scope locals. ToList must therefore materialize the rows first,
            // since returning the unevaluated query would read from a disposed context.
            using var db = new DBAccess().GetContext(yardid);
            {
                // No ordering or paging is applied, so the whole filtered set is returned.
                var vehicleTypes = authResult.FilterQuery(db.VehicleTypes, yardid);
                var result = vehicleTypes.Select(vehicleType => new VehicleTypeView(vehicleType)).ToList();
                   
                return Ok(result);
            }
        }
    }
}
