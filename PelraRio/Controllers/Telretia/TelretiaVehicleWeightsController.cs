/*
 * Returns the vehicle weights of one yard, optionally only those of one vehicle, after a read
 * check on the VehicleWeights table at that yard. The optional vehicle filter is applied before
 * the query is handed to the authorization result's FilterQuery, and the rows come back in one
 * unpaged response.
 */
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
    [Route("api/telretia/v1/vehicleweights/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    public class TelretiaVehicleWeightsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaVehicleWeightsController(iW8SettingsSecurityContext ctx)
        {
            this._authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        ///     Gets the vehicle weights of a yard, optionally for one vehicle.
        /// </summary>
        /// <param name="yardid">The yard.</param>
        /// <param name="vehicleId">The vehicle to filter on.</param>
        [HttpGet("{yardid}", Name = "GetVehicleWeights")]
        [ProducesResponseType(typeof(VehicleWeightView[]), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public ActionResult<VehicleWeightView[]> GetVehicleWeights(
            [FromRoute] int yardid,
            [FromQuery] int? vehicleId = null)
        {
            var authResult = _authSvc.Authorize(Request, locationId: yardid, table: typeof(VehicleWeights), requestedPerms: AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using var db = new DBAccess().GetContext(yardid);
            // Typed as IQueryable so the optional Where below can be reassigned to the same
            // variable.
            IQueryable<VehicleWeights> query = db.VehicleWeights;

            if (vehicleId.HasValue)
            {
                // When vehicleId is absent every weight row goes on; with vehicleId=7 only rows
                // whose VehicleId equals 7 remain.
                query = query.Where(weight => weight.VehicleId == vehicleId);
            }

            var vehicleWeights = authResult.FilterQuery(query, yardid);
            // ToList runs the query while the using-declared context is still open, since it is
            // disposed when the method returns.
            var result = vehicleWeights.Select(weight => new VehicleWeightView(weight)).ToList();
                
            return Ok(result);
           
        }
    }
}
