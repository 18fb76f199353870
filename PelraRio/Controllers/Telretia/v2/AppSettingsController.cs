/*
 * Returns a yard's app settings, optionally limited to one department, wrapped as a single-page
 * search result. The injected iW8Bundle supplies both the authorization service and a factory for
 * the yard's weighing-system context. The request is authorized for reading AppSettings, the
 * authority's FilterQuery narrows the query, and each row is projected to AppSettingView. The rows
 * are materialized while the context is still open.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/appsettings")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2", IgnoreApi = true)]
    [Produces("application/json")]
    public class AppSettingsController : ControllerBase
    {
        private readonly iW8Bundle _ixdeRo;

        public AppSettingsController(iW8Bundle iW8Bundle)
        {
            _ixdeRo = iW8Bundle;
        }

        /// <summary>
        /// This method is used to get the AppSettings in Config.
        /// </summary>
        /// <param name="yardId">Yard Id</param>
        /// <returns>List of App Settings</returns>
        [HttpGet("{yardid}")]
        [ProducesResponseType(typeof(SearchResultsView<AppSettingView>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        public async Task<ActionResult<IEnumerable<AppSettingView>>> GetAppSettings([FromRoute]int yardId, [FromQuery] int? departmentId = null)
        {
            // Authorization runs before the ModelState check, so an invalid request is only
            // rejected after this call returns.
            var _AuthorityCheck = _ixdeRo.AuthSvc.Authorize(Request, yardId, typeof(AppSettings), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            List<AppSettingView> _appSettings = new List<AppSettingView>();

            // create w8 context
            using (WeighingSystemContext _context = _ixdeRo.CreateW8Context(yardId, true))
            {
                var _app = _context.AppSettings as IQueryable<AppSettings>;

                // A null departmentId adds no filter, so settings from every department that the
                // authority allows are returned.
                if (departmentId != null)
                {
                    _app = _app.Where(opt => opt.DepartmentId == departmentId);
                }

                _appSettings = await _AuthorityCheck.FilterQuery(_app, yardId)
                .Select(itm => new AppSettingView(itm)).ToListAsync();
            }           

            // No paging is applied: everything is reported as page 1, and page size, records
            // returned and total all equal the count. For example, 12 settings give 1, 12, 12, 12,
            // and an empty result gives page 1 with three zeros.
            var results = new SearchResultsView<AppSettingView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = 1,
                    PageSize = _appSettings.Count(),
                    RecordsReturned = _appSettings.Count(),
                    TotalResults = _appSettings.Count()
                },
                Results = _appSettings.ToArray()
            };

            return Ok(results);
        }
    }
}
