/*
 * Serves HTTP endpoints that list, add and remove department restrictions for one client in a
 * yard. Each action first authorizes the request for the yard through the injected bundle's auth
 * service. It then opens a yard-specific database context from the same bundle and confirms the
 * client exists before touching DepartmentClientRestrictions rows. Listing and duplicate checks
 * skip rows flagged RecordDeleted, while removal deletes the matching row outright. Failures are
 * signalled by throwing the error-handling exceptions rather than returning error results.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2 {
    [Route("api/telretia/v2/{yardId}/clients/{clientId}/restrictions")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class ClientRestrictionsController : ControllerBase {
        /// <summary>
        /// Supplies both the auth service and the per-yard context factory used by every action.
        /// </summary>
        private readonly iW8Bundle _ixdero;

        public ClientRestrictionsController(iW8Bundle ixdero) {
            _ixdero = ixdero;
        }

        #region GET REQUESTS

        /// <summary>
        /// Get product restrictions for client
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<DepartmentSlimView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetClientRestrictionsAsync([FromRoute] int yardId, [FromRoute] int clientId) {
            var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, true);
            List<DepartmentSlimView> records = null;

            using (var w8Ctx = _ixdero.CreateW8Context(yardId, true)) {
                // Checked first so an unknown client gives a not-found error instead of an empty
                // list.
                if (!await w8Ctx.Clients.AnyAsync(client => client.Id == clientId)) {
                    throw new EntityNotFoundException($"Client {clientId} does not exist");
                }

                // The filter keeps any row whose flag is not true. Department is included because
                // each view is built from that navigation.
                records = await w8Ctx.DepartmentClientRestrictions
                    .Include(itm => itm.Department)
                    .Where(itm => itm.ClientId == clientId && itm.RecordDeleted != true)
                    .Select(itm => new DepartmentSlimView(itm.Department))
                    .ToListAsync();
            }

            // No paging is done, so everything comes back as one page: 3 rows give TotalResults 3,
            // RecordsReturned 3, PageNumber 1 and PageSize 3, and no rows give a PageSize of 0.
            SearchResultsView<DepartmentSlimView> results = new () {
                MetaData = new ResultsMetaView {
                    TotalResults = records.Count,
                    RecordsReturned = records.Count,
                    PageNumber = 1,
                    PageSize = records.Count,
                },
                Results = records.ToArray(),
            };
            return Ok(results);
        }

        #endregion
        #region POST REQUESTS

        /// <summary>
        /// Adds product restriction for client
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(ClientRestrictionView), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> PostProductRestrictionAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromBody] CreateDepartmentRestrictionRequest request) {
            var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, true);
            ClientRestrictionView result = null;

            using var w8Ctx = _ixdero.CreateW8Context(yardId, false);

            // The full entity is loaded rather than just checked, because it is attached to the
            // new row as its Client.
            Clients client = await w8Ctx.Clients.FirstOrDefaultAsync(c => c.Id == clientId);
            if (client == null) throw new EntityNotFoundException($"Client {clientId} does not exist");

            Departments department = await w8Ctx.Departments.FirstOrDefaultAsync(dept => dept.Id == request.DepartmentId);
            // A missing department is reported as bad input, since it comes from the body, whereas
            // a missing client comes from the route and is reported as not found.
            if (department == null) throw new InvalidInputException($"Requested department {request.DepartmentId} does not exist");

            // Flagged-deleted rows are ignored here, so a new restriction can be added beside one
            // marked deleted.
            bool hasRecord = await w8Ctx.DepartmentClientRestrictions.AnyAsync(record => record.ClientId == clientId && record.DepartmentId == request.DepartmentId && record.RecordDeleted != true);
            if (hasRecord) throw new InvalidRequestException($"Client {clientId} already has restriction for department {request.DepartmentId}");

            // Both timestamps use request.RecordCreated when given. Otherwise each falls back to
            // its own UtcNow call, so they may differ slightly.
            DepartmentClientRestrictions newRestriction = new() {
                RecordCreated = request.RecordCreated ?? DateTime.UtcNow,
                RecordEdited = request.RecordCreated ?? DateTime.UtcNow,
                Client = client,
                Department = department,
            };

            w8Ctx.DepartmentClientRestrictions.Add(newRestriction);
            await w8Ctx.SaveChangesAsync();

            // Built after saving, so the view sees the entity as it stands once persisted.
            result = new ClientRestrictionView(newRestriction);

            // The location is empty, so the response carries no URI pointing at the new
            // restriction.
            return Created(string.Empty, result);
        }

        #endregion
        #region DELETE REQUESTS

        /// <summary>
        /// Removes product restriction for client
        /// </summary>
        [HttpDelete("{departmentId}")]
        [ProducesResponseType(204)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> DeleteProductRestrictionAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int departmentId) {
            var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, true);

            using var w8Ctx = _ixdero.CreateW8Context(yardId, false);

            if (!await w8Ctx.Clients.AnyAsync(client => client.Id == clientId)) {
                throw new EntityNotFoundException($"Client {clientId} does not exist");
            }

            // Only an unflagged row matches; a restriction already marked deleted yields
            // not-found.
            DepartmentClientRestrictions restriction = await w8Ctx.DepartmentClientRestrictions.FirstOrDefaultAsync(record => record.ClientId == clientId && record.DepartmentId == departmentId && record.RecordDeleted != true);
            if (restriction == null) {
                throw new EntityNotFoundException($"Client {clientId} does not have restriction for department {departmentId}");
            }

            // This removes the row from the table rather than setting RecordDeleted.
            w8Ctx.DepartmentClientRestrictions.Remove(restriction);
            await w8Ctx.SaveChangesAsync();

            return NoContent();
        }

        #endregion
    }
}
