/*
 * Serves REST endpoints, under a route keyed by yard and client, that list, assign, replace and
 * soft-delete the price list a client uses in each department. Each action first authorizes the
 * request for the yard. It then opens a yard-specific database context, checks that the client,
 * department and price list it refers to exist, and saves through a SaveChanges overload that
 * takes the auth result and the yard id. Rows are not physically removed. RecordDeleted marks
 * them, and every lookup skips marked rows. Views are built from entities before the context is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.ErrorHandling.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;

namespace PelraRio.Controllers.Telretia.v1
{
    [Route("api/telretia/v1/Clients/{yardId}/{clientId}/PriceLists")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaClientPriceListsController : ControllerBase
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaClientPriceListsController(iW8SettingsSecurityContext ixdero)
        {
            // The authorization helper is built from the injected settings-security context, with
            // no memory cache passed in.
            _authSvc = new TelretiaAuthorization(ixdero, (IMemoryCache)null);
        }

        #region Client PriceList GETs

        /// <summary>
        /// Gets all Clients PriceLists by department
        /// </summary>
        /// <param name="yardId">Id of the site to query</param>
        /// <param name="clientId">Id of the client to query</param>
        /// <param name="departmentId">Id of the department to query</param>
        /// <param name="priceListId">Id of the priceList to query</param>
        /// <param name="page">Page Number of total results</param>
        /// <param name="pageSize">Number of PriceLists to be displayed per page</param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<AdvancedPriceListView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> GetPriceLists([FromRoute] int yardId, [FromRoute] int clientId, [FromQuery] int? departmentId = null, [FromQuery] int? priceListId = null, [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
        {
            // The returned auth object is used again below by FilterQuery to narrow the query to
            // what the caller may read.
            var auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Read);

            // The metadata echoes page and pageSize, or 0 when either is omitted; TotalResults and
            // RecordsReturned are filled only when both are supplied.
            var resultsView = new SearchResultsView<AdvancedPriceListView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page ?? 0,
                    PageSize = pageSize ?? 0
                }
            };

            List<AdvancedPriceListView> priceListView = null;

            using (var ctx = new DBAccess().GetContext(yardId))
            {
                // The Include chain loads the department, the price list, its details and each
                // detail's product, so the view constructor has related data to read; the base
                // filter keeps only this client's non-deleted rows.
                var query = ctx.ClientsProjectsPriceLists
                .Include(opt => opt.Department)
                .Include(opt => opt.PriceList)
                .ThenInclude(opt => opt.PriceListDetails)
                .ThenInclude(opt => opt.Product)
                .Where(opt => opt.ClientId == clientId && opt.RecordDeleted == false);


                // The optional filters are combined with AND, so supplying both narrows to rows
                // matching that department and that price list.
                if (departmentId.HasValue)
                {
                    query = query.Where(opt => opt.DepartmentId == departmentId);
                }

                if (priceListId.HasValue)
                {
                    query = query.Where(opt => opt.PriceListId == priceListId);
                }

                // The authorization filter runs before counting, so TotalResults reflects only
                // rows the caller is allowed to see.
                query = auth.FilterQuery(query, yardId);

                // Paging applies only when both page and pageSize are given, and page is 1-based:
                // page 3 with pageSize 20 skips 40 rows and takes 20.
                if (page.HasValue && pageSize.HasValue)
                {
                    resultsView.MetaData.TotalResults = query.Count();

                    query = query
                    .Skip((page.Value - 1) * pageSize.Value)
                    .Take(pageSize.Value);

                    // This counts the paged query, so the last page can return fewer than
                    // pageSize: with 45 matches, page 3 of size 20 reports 5.
                    resultsView.MetaData.RecordsReturned = query.Count();
                }

                var data = query.ToList();

                priceListView = new List<AdvancedPriceListView>();

                // Each entity is wrapped into a view while the context is still open and the
                // included navigation data is still available.
                await query.ForEachAsync(dbModel =>
                {
                    priceListView.Add(new AdvancedPriceListView(dbModel));
                });
            }

            // The response shape depends on paging: a SearchResultsView with metadata when paged,
            // otherwise the bare list returned below.
            if (page.HasValue && pageSize.HasValue)
            {
                resultsView.Results = priceListView.ToArray();
                return Ok(resultsView);
            }

            return Ok(priceListView);
        }
        #endregion


        #region Client PriceList POSTs


        /// <summary>
        /// Creates a new PriceList for the client by department
        /// </summary>
        /// <param name="yardId">Id of the site to query</param>
        /// <param name="clientId">Id of the client to query</param>
        /// <param name="departmentId">Id of the department to query</param>
        /// <param name="request">AdvancedPriceListRequest object</param>
        [HttpPost("{departmentId}")]
        [ProducesResponseType(typeof(AdvancedPriceListView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> CreatePriceList([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int departmentId, [FromBody] AdvancedPriceListRequest request)
        {
            // Creating requires the Create table permission; model validation runs only after
            // authorization.
            var auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Create);


            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            AdvancedPriceListView resultsView = null;

            using (var ctx = new DBAccess().GetContext(yardId))
            {
                // A missing client is reported by throwing EntityNotFoundException rather than by
                // returning a BadRequest result.
                if (!ctx.Clients.Any(opt => opt.Id == clientId))
                {
                    throw new EntityNotFoundException($"Client with Id {clientId} cannot be located");
                }

                // The duplicate check comes before the department existence check, and it matches
                // on the route departmentId rather than request.DepartmentId, so a client can hold
                // only one active row per department.
                if (ctx.ClientsProjectsPriceLists.Any(opt => opt.ClientId == clientId && opt.DepartmentId == departmentId && opt.RecordDeleted == false))
                {
                    return BadRequest(new ErrorResultView("Duplicate Entry", "An entry for the specified department already exists", null));
                }

                if (!ctx.Departments.Any(opt => opt.Id == departmentId))
                {
                    throw new EntityNotFoundException($"DepartmentId {request.DepartmentId} does not exist");
                }

                // An unknown price list produces a 400 response with an error view rather than an
                // exception.
                if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
                {
                    return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist", null));
                }

                // Route values take precedence over the body: ClientId is replaced by the route
                // client, and ProjectId is cleared so the row has no project.
                request.ClientId = clientId;
                request.ProjectId = null;

                // Timestamps come from the request when supplied and otherwise default to the
                // current UTC time; the department is taken from the route.
                var dbModel = new ClientsProjectsPriceLists
                {
                    RecordCreated = request.RecordCreated ?? DateTime.UtcNow,
                    RecordEdited = request.RecordEdited ?? DateTime.UtcNow,
                    RecordDeleted = false,
                    ClientId = request.ClientId,
                    ProjectId = request.ProjectId,
                    DepartmentId = departmentId,
                    PriceListId = request.PriceListId
                };

                ctx.ClientsProjectsPriceLists.Add(dbModel);

                // SaveChanges receives the auth result and the yard id, the same pair used by the
                // other write actions.
                ctx.SaveChanges(auth, yardId);

                resultsView = new AdvancedPriceListView(dbModel);
            }

            return StatusCode(201, resultsView);
        }
        #endregion

        #region Client PriceList PUTs


        /// <summary>
        /// Updates a Clients PriceList by department
        /// </summary>
        /// <param name="yardId">Id of the site to query</param>
        /// <param name="clientId">Id of the client to query</param>
        /// <param name="departmentId">Id of the department to query</param>
        /// <param name="request">AdvancedPriceListRequest object</param>
        [HttpPut("{departmentId}")]
        [ProducesResponseType(typeof(AdvancedPriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> PutPriceList([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int departmentId, [FromBody] AdvancedPriceListRequest request)
        {
            // Updating requires the Edit table permission, followed by the same model validation
            // as create.
            var auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Edit);

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }


            AdvancedPriceListView resultsView = null;

            using (var ctx = new DBAccess().GetContext(yardId))
            {
                if (!ctx.Clients.Any(opt => opt.Id == clientId))
                {
                    throw new EntityNotFoundException($"Client with Id {clientId} cannot be located");
                }

                if (!ctx.Departments.Any(opt => opt.Id == departmentId))
                {
                    throw new EntityNotFoundException($"DepartmentId {request.DepartmentId} does not exist");
                }

                // Only the active row for this client and department is matched; a soft-deleted
                // row for the same pair is never revived here.
                var dbModel = ctx.ClientsProjectsPriceLists.FirstOrDefault(opt => opt.ClientId == clientId && opt.DepartmentId == departmentId && opt.RecordDeleted == false);

                if (dbModel == null)
                {
                    throw new EntityNotFoundException($"Client {clientId} does not currently have a pricelist associated with Department Id {departmentId}");
                }

                // The price list is checked after the row lookup, so a missing assignment is
                // reported before an invalid PriceListId.
                if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
                {
                    return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist", null));
                }

                // Only RecordEdited and PriceListId change; RecordCreated, ClientId, ProjectId and
                // DepartmentId keep their stored values.
                dbModel.RecordEdited = request.RecordEdited ?? DateTime.UtcNow;
                dbModel.PriceListId = request.PriceListId;

                ctx.SaveChanges(auth, yardId);

                resultsView = new AdvancedPriceListView(dbModel);
            }

            return StatusCode(201, resultsView);
        }
        #endregion

        #region Client PriceList DELETEs

        /// <summary>
        /// Deletes the priceList for the client by department
        /// </summary>
        /// <param name="yardId">Id of the site to query</param>
        /// <param name="clientId">Id of the client to query PriceLists</param>
        /// <param name="departmentId">Id of the client department</param>
        [HttpDelete("{departmentId}")]
        [ProducesResponseType(typeof(AdvancedPriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> DeletePriceList([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int departmentId)
        {
            // Delete uses the Authorize overload that takes a boolean instead of a table type and
            // permission.
            var auth = _authSvc.Authorize(Request, yardId, true);

            using (var ctx = new DBAccess().GetContext(yardId))
            {
                if (!ctx.Clients.Any(opt => opt.Id == clientId))
                {
                    throw new EntityNotFoundException($"Client with Id {clientId} cannot be located");
                }

                // Only a non-deleted row can be found, so deleting the same department twice fails
                // the second time with EntityNotFoundException.
                var dbModel = ctx.ClientsProjectsPriceLists.FirstOrDefault(opt => opt.DepartmentId == departmentId && opt.ClientId == clientId && opt.RecordDeleted == false);

                if (dbModel == null)
                {
                    throw new EntityNotFoundException($"Client does not currently have a pricelist assigned to department {departmentId}");
                }

                // This is a soft delete. The row stays in the table but drops out of GET, PUT and
                // DELETE lookups, and the create duplicate check no longer blocks a new assignment
                // for this department.
                dbModel.RecordDeleted = true;
                dbModel.RecordEdited = DateTime.UtcNow;

                ctx.SaveChanges(auth, yardId);
            }

            // A successful delete returns 204 with no body.
            return NoContent();
        }
        #endregion

    }
}
