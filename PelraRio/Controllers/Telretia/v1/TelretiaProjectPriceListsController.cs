using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using AdvancedPriceListView = PelraRio.APIModels.Response.AdvancedPriceListView;

namespace PelraRio.Controllers.Telretia.v1;

[Route("api/telretia/v1/Projects/{yardId}/{projectId}/PriceLists")]
[ApiController]
[ApiExplorerSettings(GroupName = "TelretiaV1")]
[Produces("application/json")]
public class TelretiaProjectPriceListsController : ControllerBase
{
    private readonly TelretiaAuthorization _authSvc;


    /// <summary>
    /// Local constructor
    /// </summary>
    public TelretiaProjectPriceListsController(iW8SettingsSecurityContext ixdero)
    {
        _authSvc = new TelretiaAuthorization(ixdero, null);
    }

    /// <summary>
    /// Get a list of all PriceLists Associated with a specific project
    /// </summary>
    /// <param name="yardId">Identifier for the client's yard. This can be retrieved by adding "/tenants" to the base URL</param>
    /// <param name="projectId">Unique Identifier for the project you are requesting the price list from</param>
    /// <param name="departmentId">Optional parameter. If supplied the response will only return a list of products associated with the pricelist associated with the specified department</param>
    /// <param name="priceListId">Optional parameter. If supplied the response will only return a list of products associated with the pricelist the specified price list</param>
    /// <returns>HTTP Code 200 - A collection of PriceList object's associated with the project</returns>
    [HttpGet()]
    [ProducesResponseType(typeof(SearchResultsView<AdvancedPriceListView>), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    public async Task<IActionResult> GetPriceLists([FromRoute] int yardId, [FromRoute] int projectId, [FromQuery] int? departmentId = null, [FromQuery] int? priceListId = null, [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
    {
        // Authorisation for the yard runs before any database work. The returned result is reused
        // later to filter the read query and to guard the save.
        AuthResult auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Read);
        SearchResultsView<AdvancedPriceListView> resultsView = new SearchResultsView<AdvancedPriceListView>()
        {
            MetaData = new ResultsMetaView()
            {
                PageNumber = page ?? 0,
                PageSize = pageSize ?? 0
            }
        };
        List<AdvancedPriceListView> priceListView = null;
        // Each yard has its own context, so every query below runs against that yard's data only.
        using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
        {

            // Department and the price list with its details and products are eagerly loaded
            // because AdvancedPriceListView is built from these navigation properties after the
            // query runs. Soft-deleted links are always excluded.
            var query = ctx.ClientsProjectsPriceLists.Include(opt => opt.Department)
                                                    .Include(opt => opt.PriceList)
                                                        .ThenInclude(x => x.PriceListDetails)
                                                           .ThenInclude(x => x.Product)
                                                     .Where(opt => opt.ProjectId == projectId && opt.RecordDeleted == false);


            // The optional filters combine with AND, so supplying both narrows to entries matching
            // both.
            if (departmentId.HasValue)
            {
                query = query.Where(opt => opt.DepartmentId == departmentId);
            }
            if (priceListId.HasValue)
            {
                query = query.Where(opt => opt.PriceListId == priceListId);
            }

            // Paging applies only when both page and pageSize are supplied. If just one is given,
            // every matching row is returned unpaged.
            if (page.HasValue && pageSize.HasValue)
            {
                resultsView.MetaData.TotalResults = query.Count();
                // Page numbers start at 1. For example, page 3 with pageSize 20 skips 40 rows and
                // takes the next 20.
                query = query.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value);
                resultsView.MetaData.RecordsReturned = query.Count();
            }

            // The yard permission filter is applied last, and ToList is the point where the query
            // actually executes.
            List<ClientsProjectsPriceLists> dbModels = auth.FilterQuery(query, yardId).ToList();
            priceListView = new List<AdvancedPriceListView>();
            dbModels.ForEach(dbModel => { priceListView.Add(new AdvancedPriceListView(dbModel)); });

        } // END USING DB CONTENXT
        // The response shape depends on paging. Paged calls get a SearchResultsView wrapper with
        // metadata, while unpaged calls get a bare JSON array. Clients rely on this difference.
        if (page.HasValue && pageSize.HasValue)
        {
            resultsView.Results = priceListView.ToArray();
            return Ok(resultsView);
        }
        else
        {
            return Ok(priceListView);
        }
    }

    /// <summary>
    /// Add a new PriceList to a project
    /// </summary>
    /// <param name="yardId">Identifier for the client's yard. This can be retrieved by adding "/tenants" to the base URL</param>
    /// <param name="projectId">Unique Id for the project you wish to add the price list to</param>
    /// <param name="departmentId">Unique Id for the department you wish to associate with the pricelist</param>
    /// <param name="request">The content of the request. In this case, a price list Id</param>
    /// <returns>Http Code 201 - Created - Returns a new PriceListView object containing the ClientsProjectsPriceList object with Ids representing the linked entities</returns>
    [HttpPost("{departmentId}")]
    [ProducesResponseType(typeof(AdvancedPriceListView), 201)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    public async Task<IActionResult> CreatePriceList([FromRoute] int yardId, [FromRoute] int projectId, [FromRoute] int departmentId, [FromBody] AdvancedPriceListRequest request)
    {
        AuthResult auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Create);

        // Model validation is checked only after authorisation, so an unauthorised caller is never
        // told whether the body is valid.
        if (!ModelState.IsValid)
        {
            return BadRequest(new ErrorResultView(ModelState));
        }

        AdvancedPriceListView? dtoReturnVal = null;

        using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
        {

            // The checks run in order and stop at the first failure. A missing project or
            // department throws EntityNotFoundException, a duplicate or an unknown price list
            // returns 400, and the price list is only looked up once the other checks pass.
            if (!ctx.Projects.Any(opt => opt.Id == projectId))
            {
                throw new EntityNotFoundException($"Project with Id {projectId} cannot be located");
            }
            else if (ctx.ClientsProjectsPriceLists.Any(opt => opt.ProjectId == projectId && opt.DepartmentId == departmentId && opt.RecordDeleted == false))
            {
                return BadRequest(new ErrorResultView("Duplicate Entry", $"An entry for the specified department already exists" ));
            }
            else if(!ctx.Departments.Any(opt => opt.Id == departmentId))
            {
                throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
            }
            else if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
            {
                return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist"));
            }
            // The body's ClientId and ProjectId are overwritten from the route, so the stored link
            // always belongs to the project in the URL and never to a client.
            request.ClientId = null;
            request.ProjectId = projectId;

            var dbModel = new ClientsProjectsPriceLists()
            {
                RecordCreated = request.RecordCreated ?? DateTime.UtcNow,
                RecordEdited = request.RecordEdited ?? DateTime.UtcNow,
                RecordDeleted = false,
                ClientId = null,
                ProjectId = projectId,
                DepartmentId = departmentId,
                PriceListId = request.PriceListId
            };

            ctx.ClientsProjectsPriceLists.Add(dbModel);
            try
            {
                // The save takes the authorisation result and yard. An UnauthorizedAccessException
                // raised during it becomes a 403 below, and any other exception becomes a 500.
                ctx.SaveChanges(auth, yardId);

            }
            catch (UnauthorizedAccessException ex)
            {
                // The 403 body is built from the sanitised authorisation result. The inner
                // exception's message is preferred as the reason because it carries more detail
                // when present.
                var result = auth.Sanitize();
                result.ErrorCode = 403;
                result.ErrorReason = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(403, result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ErrorResultView("Unable to write changes", "Exception thrown while attempting to write changes to database", ex));
            }


            // The view is built after the save so that it includes the key assigned by the
            // database.
            dtoReturnVal = new AdvancedPriceListView(dbModel);
        } // END USING DB CONTENXT
        return StatusCode(201, dtoReturnVal);
    }


    /// <summary>
    /// Update a projects price list
    /// </summary>
    /// <param name="yardId">Identifier for the client's yard. This can be retrieved by adding "/tenants" to the base URL</param>
    /// <param name="projectId">Unique Id for the project you wish to update the price list from</param>
    /// <param name="departmentId">Department Id for the pricelist you wish to update</param>
    /// <param name="request">The content of the request. The PriceListId associated with department parameter</param>
    /// <returns>Http Code 201 - Created - Returns a new PriceListView object containing the ClientsProjectsPriceList object with Ids representing the linked entities</returns>
    [HttpPut("{departmentId}")]
    [ProducesResponseType(typeof(AdvancedPriceListView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    public async Task<IActionResult> PutPriceList([FromRoute] int yardId, [FromRoute] int projectId, [FromRoute] int departmentId, [FromBody] AdvancedPriceListRequest request)
    {
        AuthResult auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Update);

        if (!ModelState.IsValid)
        {
            return BadRequest(new ErrorResultView(ModelState));
        }

        AdvancedPriceListView? dtoReturnVal = null;

        using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
        {

            if (!ctx.Projects.Any(opt => opt.Id == projectId))
            {
                throw new EntityNotFoundException($"Project with Id {projectId} cannot be located");
            }
            else if (!ctx.Departments.Any(opt => opt.Id == departmentId))
            {
                throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
            }

            // The pattern match binds the tracked entity, so the property changes below are picked
            // up by SaveChanges without an explicit Update call. Only the active link for this
            // project and department is eligible.
            if (ctx.ClientsProjectsPriceLists.FirstOrDefault(opt => opt.ProjectId == projectId && opt.DepartmentId == departmentId && opt.RecordDeleted == false) is not ClientsProjectsPriceLists dbModel)
            {
                throw new EntityNotFoundException($"Project {projectId} does not currently have a pricelist associated with Department Id {departmentId}");
            }
            else if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
            {
                return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist"));
            }
            // As on create, ClientId and ProjectId come from the route rather than the body.
            request.ClientId = null;
            request.ProjectId = projectId;

            // Only the edited timestamp and the price list id change. Creation time, project and
            // department stay as stored.
            dbModel.RecordEdited = request.RecordEdited ?? DateTime.UtcNow;
            dbModel.PriceListId = request.PriceListId;

            try
            {
                ctx.SaveChanges(auth, yardId);

            }
            catch (UnauthorizedAccessException ex)
            {
                var result = auth.Sanitize();
                result.ErrorCode = 403;
                result.ErrorReason = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(403, result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ErrorResultView("Unable to write changes", "Exception thrown while attempting to write changes to database", ex));
            }


            dtoReturnVal = new AdvancedPriceListView(dbModel);
        } // END USING DB CONTENXT
        return StatusCode(201, dtoReturnVal);
    }


    /// <summary>
    /// Delete price list from project
    /// </summary>
    /// <param name="yardId">Identifier for the client's yard. This can be retrieved by adding "/tenants" to the base URL</param>
    /// <param name="projectId">Unique Id for the project you wish to remove the price list from</param>
    /// <param name="departmentId">Unique Id for the department you wish to remove the pricelist from</param>
    /// <returns>Http Code 204 - No Content</returns>
    [HttpDelete("{departmentId}")]
    [ProducesResponseType(typeof(AdvancedPriceListView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    public async Task<IActionResult> DeletePriceList([FromRoute] int yardId, [FromRoute] int projectId, [FromRoute] int departmentId)
    {
        AuthResult auth = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Delete);

        using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
        {

            if (!ctx.Projects.Any(opt => opt.Id == projectId))
            {
                throw new EntityNotFoundException($"Project with Id {projectId} cannot be located");
            }

            // Only an active link can be deleted, so deleting an entry a second time results in
            // EntityNotFoundException.
            if (ctx.ClientsProjectsPriceLists.FirstOrDefault(opt => opt.DepartmentId == departmentId && opt.ProjectId == projectId && opt.RecordDeleted == false) is not ClientsProjectsPriceLists dbModel)
            {
                throw new EntityNotFoundException($"Project does not currently have a pricelist assigned to department {departmentId}");
            }

            // This is a soft delete. The row remains with RecordDeleted set, and the list, create
            // and update queries all skip it.
            dbModel.RecordDeleted = true;
            dbModel.RecordEdited = DateTime.UtcNow;


            try
            {
                ctx.SaveChanges(auth, yardId);

            }
            catch (UnauthorizedAccessException ex)
            {
                var result = auth.Sanitize();
                result.ErrorCode = 403;
                result.ErrorReason = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(403, result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ErrorResultView("Unable to update entity", "Exception thrown while attempting to write changes to database", ex));
            }

        } // END USING DB CONTENXT
        // A successful delete returns 204 with no body.
        return NoContent();
    }

}
