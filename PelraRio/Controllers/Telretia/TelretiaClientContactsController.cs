/*
 * Lists the contacts of all clients in one yard. After authorizing read access to ClientContacts
 * and checking model state, it builds a query on the yard's context and narrows it through the
 * security object's FilterQuery. It then reads the rows and wraps each one in a ClientContactView
 * before returning them with status 200.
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
    [Route("api/telretia/v1/clientcontacts/")]
    public class TelretiaClientContactsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaClientContactsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Gets the Telretia Client Contacts for all clients, IE customers and suppliers
        /// </summary>
        /// <param name="yardid" example="1234">
        /// Duplicate-Safe ID for Yard
        /// </param>
        [HttpGet("{yardid}", Name = nameof(GetClientContacts))]
        [ProducesResponseType(typeof(List<ClientContactView>), Status200OK)]
        [ProducesResponseType(Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), Status403Forbidden)]
        public async Task<IActionResult> GetClientContacts(int yardid)
        {
            var apiSecurity = _authSvc.Authorize(Request, yardid, typeof(ClientContacts), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardid);
            IQueryable<ClientContacts> clientContacts = ctx.ClientContacts.AsQueryable();
            // FilterQuery receives the still unevaluated query together with the yardid, and its
            // result is what gets materialized below, so only rows it lets through are converted.
            clientContacts = apiSecurity.FilterQuery(clientContacts, yardid);

            List<ClientContactView> contactsViewModels = new List<ClientContactView>();

            // ToList runs the query while the context is still open. Each entity maps to exactly
            // one view in the same order, and an empty result yields an empty JSON array with
            // status 200.
            clientContacts.ToList().ForEach(c => 
            contactsViewModels.Add(new ClientContactView(c))
            );

            return Ok(contactsViewModels);
        }
    }
}
