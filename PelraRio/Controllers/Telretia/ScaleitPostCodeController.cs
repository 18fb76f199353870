/*
 * Serves a read-only GET that lists the postcodes of one yard in a slim form. Each request first
 * gets an authorization result for reading PostCodes at that yard and rejects an invalid model
 * state with 400. It then opens the yard's weighing-system context, passes the postcode query
 * through the authorization's FilterQuery and projects each row to a PostCodeSlimView.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/scaleit/v1/postcodes/")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitPostCodeController : Controller
    {

        private readonly TelretiaAuthorization _authSvc;

        public ScaleitPostCodeController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// This will return all postcodes used for CPC and weighing customer parties
        /// </summary>
        /// <param name="yardid"></param>
        /// <returns></returns>
        [HttpGet("{yardid}", Name = "GetPostCode")]
        [ProducesResponseType(typeof(List<PostCodeSlimView>), 200)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public async Task<IActionResult> GetPostCode(int yardid)
        {
            //perform all authorization
            var auth = _authSvc.Authorize(Request, yardid, typeof(PostCodes), AuthTablePermissions.Read);

            //perform modelstate check to ensure model state is valid given authorized execution
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            //perform work and return value
            using (var weighingSystemContext = new DBAccess().GetContext(yardid))
            {
                //apply any filters to the query
                IQueryable<PostCodes> items = weighingSystemContext.PostCodes.AsQueryable();

                // The projection copies only these seven fields, so other postcode columns never
                // reach the response. The list is materialized here, before the using block
                // disposes the context it reads from.
                List<PostCodeSlimView> allItemsView = auth.FilterQuery(items, yardid)
                    .Select(m => new PostCodeSlimView
                    {
                        Id = m.Id,
                        PostCode = m.PostCode,
                        PostOffice = m.PostOffice,
                        RegionId = m.RegionId,
                        CountyName = m.CountyName,
                        CountyNo = m.CountyNo,
                        Remarks = m.Remarks
                    }).ToList();

                // When the filter leaves no rows the response is still 200, carrying an empty
                // list.
                return Ok(allItemsView);
            }

        }

    }
}
