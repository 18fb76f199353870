/*
 * Returns the client groups of one yard, optionally hiding deleted ones and narrowing them by a
 * free-text search. Filters are applied in a fixed order: the deleted flag, then the search, then
 * the authorization filter from the security object. The remaining groups are wrapped in
 * ClientGroupView objects.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Authorization;
using static Microsoft.AspNetCore.Http.StatusCodes;
using PelraRio.SQL;

namespace PelraRio.Controllers.Telretia
{
    [Produces("application/json")]
    [FormatFilter]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Route("api/telretia/v1/clientgroups/")]
    public class TelretiaClientGroupsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaClientGroupsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Gets the Telretia Client Group 
        /// </summary>
        /// <param name="yardid" example="1234">
        /// Duplicate-Safe ID for Yard
        /// </param>
        /// <param name="search">
        ///  Submit text in search box to filter the client groups by that text string
        /// </param>
        /// <param name="showDeleted">
        ///  Get deleted clients groups, Default is true
        /// </param>
        [HttpGet("{yardid}", Name = nameof(GetClientGroups))]
        [ProducesResponseType(typeof(List<ClientGroupView>), Status200OK)]
        [ProducesResponseType(Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), Status403Forbidden)]
        public IActionResult GetClientGroups([FromRoute] int yardid, [FromQuery] string search = null, [FromQuery] bool showDeleted = true)
        {
            var apiSecurity = _authSvc.Authorize(Request, yardid, typeof(ClientGroups), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardid);
            IQueryable<ClientGroups> clientGroups = ctx.ClientGroups.AsQueryable();
            // Deleted groups are included by default; only showDeleted=false excludes rows whose
            // RecordDeleted is true.
            if (!showDeleted)
            {
                clientGroups = clientGroups.Where(clientGroup => clientGroup.RecordDeleted != true);
            }
            if (!string.IsNullOrEmpty(search))
            {
                search = search.ToUpper();
                // AsEnumerable switches to in-memory evaluation, so every row left after the
                // deleted filter is fetched from the database and the text match is done in C#.
                // AsQueryable then wraps the in-memory result so the rest of the method keeps
                // working with the same type.
                clientGroups = clientGroups.AsEnumerable().Where(clientGroup =>
                       clientGroup.Name.ToUpper().Contains(search)
                    || clientGroup.RefNo.ToString().Contains(search)
                    || (clientGroup.Remarks?.ToUpper().Contains(search) ?? false)
                ).AsQueryable();
            }

            clientGroups = apiSecurity.FilterQuery(clientGroups, yardid);

            List<ClientGroupView> clientGroupsViewModels = new List<ClientGroupView>();

            clientGroups.ToList().ForEach(c => 
            clientGroupsViewModels.Add(new ClientGroupView(c))
            );

            return Ok(clientGroupsViewModels);
        }
    }
}
