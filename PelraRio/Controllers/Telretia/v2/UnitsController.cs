/*
 * Serves read-only unit data for a yard: a paginated list and a single lookup by id. Each action
 * first authorizes the request for the yard through the authorization service built from the
 * injected settings context. It then opens that yard's database context through DBAccess. The list
 * action filters before it counts and pages, so its totals cover only rows the caller may see. The
 * single lookup loads the unit first and then checks object-level read permission on it.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL;
using PelraRio.Security.Extensions;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using PelraRio.Common.Helpers;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/{yardId}/[controller]")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    [ApiController]
    public class UnitsController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;
        public UnitsController(iW8SettingsSecurityContext ixdero) 
        {
            _ixdero = ixdero;
            _authSvc = new TelretiaAuthorization(_ixdero, null);
        }

        /// <summary>
        /// Returns a paginated list of units available to the current session for the given yard
        /// </summary>
        /// <param name="yardId">Yard id to be queried for units</param>
        /// <param name="showDeleted">Indicates whether method should include units marked as deleted</param>
        /// <returns>Paginated list of available units</returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<UnitView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUnits([FromRoute]int yardId, [FromQuery]bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // Authorization runs before the yard's database is opened, so a rejected request never
            // queries units.
            AuthResult authResult = _authSvc.Authorize(Request, yardId, true);
            SearchResultsView<UnitView> returnItem = null;
            
            using (var db = new DBAccess(_ixdero).GetContext(yardId))
            {
                var queryResults = db.Units.AsQueryable();

                if (!showDeleted)
                {
                    // Deleted units are left out by default. Passing showDeleted=true skips this
                    // filter.
                    queryResults = queryResults.Where(unit => unit.RecordDeleted == false);
                }

                //Apply auth filters
                queryResults = queryResults.ApplyAuthFilters(authResult, yardId);

                // TotalResults counts the filtered query before paging, so it is the full match
                // count rather than the size of this page.
                returnItem = new SearchResultsView<UnitView>()
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = queryResults.Count()
                    }
                };

                // Page numbers start at 1. For example, page=3 with pageSize=50 skips 100 rows and
                // takes up to 50. ToArray runs the query inside the using block, while the context
                // is still open.
                returnItem.Results = queryResults.Skip((page - 1) * pageSize).Take(pageSize).Select( unit => new UnitView(unit)).ToArray();

                // RecordsReturned is the real page length. It is less than pageSize on the last
                // page and 0 past the end.
                returnItem.MetaData.RecordsReturned = returnItem.Results.Length;
            }

            return Ok(returnItem);
        }

        /// <summary>
        /// Returns a unit by id
        /// </summary>
        /// <param name="yardId">Yard id to be queried for unit</param>
        /// <param name="unitId">Unit id to be queried</param>
        [HttpGet("{unitId}")]
        [ProducesResponseType(typeof(UnitView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetUnitById([FromRoute] int yardId, [FromRoute]int unitId)
        {
            AuthResult authResult = _authSvc.Authorize(Request, yardId, true);
            PelraRio.SQL.Databases.WeighingSystem.Units unit = null;

            using (var db = new DBAccess(_ixdero).GetContext(yardId))
            {
                unit = db.Units.FirstOrDefault(unit => unit.Id == unitId);
                
                // A missing unit returns a 404 result directly instead of throwing.
                if (unit == null)
                    return NotFound(new ErrorResultView("Entity Not Found",$"Unable to locate Unit by id {unitId}",null));

                // The lookup does not filter on RecordDeleted, so a deleted unit is returned if
                // this permission check passes.
                if (!authResult.HasObjectPermission(unit, AuthTablePermissions.Read, yardId))
                    throw new PelraRio.ErrorHandling.Exceptions.InsufficientPermissionsException("Session does not have access to the reuqested resource");

            }

            // The view is built after the context is disposed, from the entity that was already
            // loaded.
            return Ok(new UnitView(unit));
        }
    }
}
