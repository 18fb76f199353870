using PelraRio.API_Models;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8LogCobAdmin.Queries;


using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using PelraRio.ErrorHandling.Models;

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// Controller dedicated to handling all Scaleit Reports calls.
    /// </summary>
    [FormatFilter]
    [Route("api/scaleit/v1/reports")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public partial class ScaleitReportsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScaleitReportsController"/> class.
        /// </summary>
        /// <param name="ctx">Settings database context.</param>
        public ScaleitReportsController(iW8SettingsSecurityContext ctx)
        {
            // The authorization service is built here with no memory cache.
            _authSvc = new TelretiaAuthorization(ctx, (IMemoryCache)null);
        }

        /// <summary>
        /// Gets report data for the specified yard.
        /// Requires Authorization: Bearer token.
        /// </summary>
        /// <param name="yardid">Yard id.</param>
        /// <param name="grouping">Group results by: vehicle, status.</param>
        /// <param name="days">Return data for last N days.</param>
        /// <param name="startDate">Filter start date (used if days not specified).</param>
        /// <param name="endDate">Filter end date (used if days not specified).</param>
        /// <param name="clientid">Client id to filter results.</param>
        /// <returns>Report data.</returns>
        /// <response code="200">Report data for the specified filters.</response>
        /// <response code="401">If the client is not authorized.</response>
        [HttpGet("{yardid}", Name = "GetReports")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> GetReports(int yardid, [FromQuery] string regno, [FromQuery] int[] status, [FromQuery] int ticket, [FromQuery] string grouping, [FromQuery] int limit, [FromQuery] string order, [FromQuery] string search, [FromQuery] int days, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] int clientid, [FromQuery] bool taxExemptClient = false, [FromQuery] int? departmentId = null)
        {
            // The yard check runs before any defaulting or query, so a caller without access to
            // the yard never reaches the report data.
            await _authSvc.ValidateYardAsync(yardid);

            // Null, empty or whitespace-only grouping falls back to "status"; any other value is
            // passed through unchecked.
            grouping = string.IsNullOrWhiteSpace(grouping) ? "status" : grouping;

            // Days only take over when no real start date was sent. An omitted startDate binds as
            // DateTime.MinValue, which is on or before 2015-01-01, so given dates win whenever
            // startDate is later than that, and days = 0 keeps the given dates as they are.
            if (days != 0 && startDate <= DateTime.Parse("2015-01-01"))
            {
                // Counts back from midnight today, so days = 7 run at any hour on the 10th starts
                // at 00:00 on the 3rd.
                startDate = DateTime.Now.Date.AddDays(-days);
                // The end is set a month past today rather than to now, so tickets dated later
                // today or ahead of the clock still fall inside the range.
                endDate = DateTime.Now.Date.AddMonths(1);
            }

            return Ok(await new SP_iW8LogCOBAdmin_Ticket_NextHGVSearch().ExecuteAsync(new
            {
                yardid = yardid,
                grouping = grouping,
                startDate = startDate,
                endDate = endDate,
                clientid = clientid,
                days = days,
                taxExemptClient = taxExemptClient,
                departmentId = departmentId
            }));
        }
    }
}
