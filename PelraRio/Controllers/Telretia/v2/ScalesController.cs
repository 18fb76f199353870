/*
 * Serves read-only lookups of scales for one yard: a filtered, paged list, and single scales by
 * numeric id or by an alphabetic scale identifier. Each action first runs the yard authorization
 * from the route, then queries the settings context. Every query is limited to scales whose
 * LocationId equals that yard, and results are wrapped in ScaleView.
 */
using System.Linq;
using System.Net.Mime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers.Telretia.v2
{
    [ApiController]
    [Route("api/Scaleit/V2/{yardId}/[controller]")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class ScalesController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;
        public ScalesController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            // The authorization helper is built over the same injected context rather than
            // resolved separately.
            _authSvc = new TelretiaAuthorization(ixdero);
        }

        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<ScaleView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public IActionResult GetScales(
            [FromRoute] int yardId,
            [FromQuery] string name = null,
            [FromQuery] bool showDeleted = false,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {

            var auth = this._authSvc.Authorize(Request, yardId);

            var query = _ixdero.IW8Scales
                .Where(scale => scale.LocationId == yardId);

            // Soft-deleted scales are left out unless showDeleted is set.
            if (!showDeleted)
            {
                query = query.Where(scale => scale.RecordDeleted == false);
            }

            if (!string.IsNullOrEmpty(name))
            {
                // Both the search text and the stored name are uppercased, so the substring match
                // ignores case; a null or empty name applies no filter.
                name = name.ToUpper();
                query = query.Where(scale => scale.Name.ToUpper().Contains(name));
            }

            // TotalResults is counted on the filtered query before Skip and Take, so it counts all
            // matches, not just this page.
            var response = new SearchResultsView<ScaleView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = query.Count()
                }
            };

            // Pages are one-based: page 3 with pageSize 50 skips 100 scales and returns up to the
            // next 50.
            response.Results = query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(scale => new ScaleView(scale)).ToArray();

            // RecordsReturned can be below pageSize on the last page, or zero past the end.
            response.MetaData.RecordsReturned = response.Results.Count();

            return Ok(response);
        }

        /// <summary>
        /// The int and alpha route constraints split the id segment between this action and
        /// GetScaleByAlphaId; a segment mixing letters and digits matches neither.
        /// </summary>
        [HttpGet("{id:int}")]
        [ProducesResponseType(typeof(SearchResultsView<ScaleView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public IActionResult GetScaleByNumericId(
            [FromRoute] int yardId, [FromRoute] int id)
        {
            var auth = this._authSvc.Authorize(Request, yardId);

            var scale = this._ixdero.IW8Scales
                .FirstOrDefault(scale => scale.Id == id && scale.LocationId == yardId);

            if (scale == null)
            {
                throw new EntityNotFoundException($"Scale id {id} does not exist");
            }
            return Ok(new ScaleView(scale));
        }

        [HttpGet("{scaleId:alpha}")]
        [ProducesResponseType(typeof(SearchResultsView<ScaleView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public IActionResult GetScaleByAlphaId(
            [FromRoute] int yardId, [FromRoute] string scaleId)
        {
            var auth = this._authSvc.Authorize(Request, yardId);
            scaleId = scaleId.ToUpper();

            // The identifier is uppercased on both sides, so lookup ignores case, and a matching
            // scale in another yard is treated as not found.
            var scale = this._ixdero.IW8Scales
                .FirstOrDefault(scale => scale.ScaleId.ToUpper() == scaleId && scale.LocationId == yardId);

            if (scale == null)
            {
                throw new EntityNotFoundException($"Scale id {scaleId} does not exist");
            }
            return Ok(new ScaleView(scale));
        }
    }
}
