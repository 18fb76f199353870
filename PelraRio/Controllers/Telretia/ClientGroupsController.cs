/*
 * Serves a paged, searchable list of one yard's client groups. A request is authorized for read on
 * ClientGroups at that yard. A query on the yard's database is then narrowed by deleted flag and
 * search text, passed through the authorization result's FilterQuery, and returned as one page
 * with metadata.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Security.Claims;

namespace PelraRio.Controllers.Telretia
{
    [Route("api/telretia/v2/{yardId}/clientgroups/")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    public class ClientGroupsController : Controller
    {
        /// <summary>
        /// Built once per controller instance from the settings-security context, it supplies the
        /// authorization result each request needs before touching yard data.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        public ClientGroupsController(iW8SettingsSecurityContext ctx)
        {
            this._authSvc = new TelretiaAuthorization(ctx, null);
        }

        [HttpGet()]
        [ProducesResponseType(typeof(SearchResultsView<ClientGroupView>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        public IActionResult GetClientGroups
        (
            [FromRoute] int yardId,
            [FromQuery] string? search = null,
            [FromQuery] bool showDeleted = true,
          
            // Metadata parameters
            [FromQuery()] int page = 1,
            [FromQuery()] int pageSize = 25
        )
        {
            var authResult = _authSvc.Authorize(Request, locationId: yardId, table: typeof(ClientGroups), requestedPerms: AuthTablePermissions.Read);
            if (!ModelState.IsValid) { return BadRequest(ModelState); }

            using (var db = new DBAccess().GetContext(yardId))
            {
                // Build the query
                var query = db.ClientGroups.AsQueryable();

                #region Filters

                // showDeleted defaults to true, so deleted groups are listed unless the caller
                // sends showDeleted=false, which keeps every row whose flag is not true.
                if (!showDeleted)
                    query = query.Where(clientGroup => clientGroup.RecordDeleted != true);

                if (!string.IsNullOrEmpty(search))
                {
                    // Uppercasing the term once and each compared column makes Name and Remarks
                    // matching case-insensitive, e.g. "grp" becomes "GRP" and matches a Name of
                    // "North Grp". RefNo is compared as text, and Remarks is tested only when it
                    // has a value.
                    search = search.ToUpper();
                    query = query.Where(clientGroup => clientGroup.Name.ToUpper().Contains(search) ||
                       clientGroup.RefNo.ToString().Contains(search) ||
                       (!string.IsNullOrEmpty(clientGroup.Remarks) ? clientGroup.Remarks.ToUpper().Contains(search) : false));
                }

                query = authResult.FilterQuery(query, yardId);

                #endregion

                // Build the collection
                var results = new SearchResultsView<ClientGroupView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = query.Count(),
                    },

                    Results = query
                        .Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .Select(group => new ClientGroupView(group)).ToArray(),
                };


                results.MetaData.RecordsReturned = results.Results.Length;

                return Ok(results);
            }
        }

    }
}
