/*
 * Exposes HTTP endpoints that list, create, repoint and soft-delete the rows linking a client or
 * project to a price list within one department of a yard's weighing-system database. Each action
 * first authorizes the caller for the ClientsProjectsPriceLists table with the matching
 * permission. It then opens a per-yard WeighingSystemContext, optionally turns RefNo values
 * (department, client, project, price list) into Ids with SingleOrDefault, validates the input,
 * and works on the filtered link rows. The authorization result is carried through to the query
 * filter and to the SaveChanges overload that writes changes. Department lookups that miss throw
 * EntityNotFoundException, while other lookup misses and validation failures return 400 with an
 * ErrorResultView.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v1
{
    /// <summary>
    /// Both yardId and departmentId come from the path for every action. yardId selects which yard
    /// database is opened and is also passed to authorization. departmentId is read as an Id unless
    /// the useDeptRefNo query flag asks for it to be treated as a RefNo.
    /// </summary>
    [Route("api/scaleit/v1/departments/{yardId}/{departmentId}/PriceLists")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitDepartmentsPriceListsController : ControllerBase
    {
        /// <summary>
        /// Authorization helper built once per controller instance from the settings/security
        /// context; every action calls Authorize on it before opening the yard database.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Only the security context is injected. The yard's weighing-system context is created
        /// inside each action instead, because which database to open depends on the yardId route
        /// value.
        /// </summary>
        public ScaleitDepartmentsPriceListsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        // GET: api/scaleit/v1/departments/{yardId}/{departmentId}/PriceLists
        /// <summary>
        /// Get the advanced pricelists for the department specified by yardId and departmentId
        /// </summary>
        /// <param name="yardId">The yard identifier</param>
        /// <param name="departmentId">The department RefNo</param>
        /// <returns>The associated advanced pricelists</returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<AdvancedPriceListView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> GetDepartmentPriceLists([FromRoute] int yardId, [FromRoute] int departmentId,
            [FromQuery] bool? useDeptRefNo = null, [FromQuery] int? projectId = null, [FromQuery] int? projectRefNo = null,
            [FromQuery] int? clientId = null, [FromQuery] int? clientRefNo = null, [FromQuery] bool? showDeleted = false, 
            [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
        {
            // Checks Read permission on ClientsProjectsPriceLists for this yard before any query
            // runs; the returned result is later used to filter the link rows through FilterQuery.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Read);
            List<AdvancedPriceListView> priceListViews = new List<AdvancedPriceListView>();

            // Metadata is filled with the raw paging values up front. When page or pageSize is
            // missing, GetValueOrDefault records 0, but this wrapper is only returned when both
            // are present.
            SearchResultsView<AdvancedPriceListView> results = new SearchResultsView<AdvancedPriceListView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page.GetValueOrDefault(),
                    PageSize = pageSize.GetValueOrDefault()
                }
            };

            // Opens a context for this yard's database; the using block disposes it once the views
            // have been built, so every query and projection must finish inside it.
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // With useDeptRefNo=true the route departmentId is a RefNo, e.g. RefNo 12
                // resolving to Id 407; that Id then replaces departmentId for everything below.
                if (useDeptRefNo.HasValue && useDeptRefNo.Value)
                {
                    int? deptId;

                    try
                    {
                        // SingleOrDefault throws when more than one active department shares the
                        // RefNo; the catch below reports any exception from this query as a
                        // multiple-match error with 400.
                        deptId = ctx.Departments.Where(opt => opt.RefNo == departmentId && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple departments are associated with refno {departmentId}, Please use DepartmentId to complete this request", ex));
                    }

                    // No matching row gives the default value rather than a null, so 0 is treated
                    // as not found along with null.
                    if (deptId is null or 0)
                    {
                        throw new EntityNotFoundException($"Unable to locate an active department associated with refno {departmentId}");
                    }

                    departmentId = deptId.Value;
                }

                // A projectRefNo wins over a projectId passed in the same request, because the
                // resolved Id overwrites the projectId parameter; only non-deleted projects are
                // considered.
                if (projectRefNo.HasValue)
                {
                    try
                    {
                        projectId = ctx.Projects.Where(opt => opt.RefNo == projectRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple projects are associated with refno {projectRefNo}, Please use ProjectId to complete this request", ex));
                    }

                    if (projectId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active project associated with refno {projectRefNo}"));
                    }
                }

                // Same resolution as for projects: clientRefNo, if given, overwrites clientId with
                // the Id of the single non-deleted client carrying that RefNo.
                if (clientRefNo.HasValue)
                {
                    try
                    {
                        clientId = ctx.Clients.Where(opt => opt.RefNo == clientRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple clients are associated with refno {clientRefNo}, Please use ClientId to complete this request", ex));
                    }

                    if (clientId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active client associated with refno {clientRefNo}"));
                    }
                }

                // Confirms the possibly resolved department Id exists; this check does not look at
                // RecordDeleted, so a soft-deleted department still passes.
                if (!ctx.Departments.Any(opt => opt.Id == departmentId))
                {
                    throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
                }

                // Read-only query, so change tracking is switched off. The Include chain loads the
                // client, project, price list, its detail lines and each line's product, so
                // AdvancedPriceListView can be built from the loaded graph.
                var query = ctx.ClientsProjectsPriceLists.AsNoTracking()
                    .Include(opt => opt.Client)
                    .Include(opt => opt.Project)
                    .Include(opt => opt.PriceList)
                    .ThenInclude(opt => opt.PriceListDetails)
                    .ThenInclude(opt => opt.Product)
                    .Where(opt => opt.DepartmentId == departmentId);

                // Project and client filters combine with AND: passing both returns only links
                // matching that exact client and project pair.
                if (projectId.HasValue)
                {
                    query = query.Where(opt => opt.ProjectId == projectId);
                }

                if (clientId.HasValue)
                {
                    query = query.Where(opt => opt.ClientId == clientId);
                }

                // showDeleted defaults to false; only an explicit true keeps soft-deleted link
                // rows in the results.
                if (showDeleted is null or false)
                {
                    query = query.Where(opt => opt.RecordDeleted == false);
                }

                // Paging applies only when both page and pageSize are given, and page is 1-based:
                // page 3 with pageSize 20 skips 40 rows and takes the next 20. TotalResults counts
                // the filtered rows before Skip/Take, and RecordsReturned counts the page after
                // it.
                if (page.HasValue && pageSize.HasValue)
                {
                    results.MetaData.TotalResults = query.Count();
                    query = query.Skip((page.Value - 1) * pageSize.Value)
                        .Take(pageSize.Value);
                    results.MetaData.RecordsReturned = query.Count();
                }
                
                // The authorization result narrows the query for this yard before ToList runs it
                // against the database.
                var dbResults = authResult.FilterQuery(query, yardId).ToList();

                dbResults.ForEach(dbModel => priceListViews.Add(new AdvancedPriceListView(dbModel)));
            }

            // The response shape depends on paging. With both page and pageSize the list is
            // wrapped in SearchResultsView with metadata; otherwise a bare array of views is
            // returned.
            if (page.HasValue && pageSize.HasValue)
            {
                results.Results = priceListViews.ToArray();
                return Ok(results);
            }

            return Ok(priceListViews);
        }

        // POST /v1/departments/{yardId}/{departmentId}/PriceLists
        /// <summary>
        /// Create a new advanced pricelist entry for the specified client or project with in the department
        /// </summary>
        /// <param name="yardId">The yardId</param>
        /// <param name="departmentId">The departmentId</param>
        /// <param name="useDeptRefNo">Flag indicating whether to use the departmentId as a departmentId or RefNo</param>
        /// <param name="request">The request model</param>
        /// <returns>The created advanced price list view</returns>
        [HttpPost]
        [ProducesResponseType(typeof(AdvancedPriceListView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> CreateDepartmentPriceLists([FromRoute] int yardId, [FromRoute] int departmentId,
            [FromBody] AdvancedPriceListRefRequest request, [FromQuery] bool? useDeptRefNo = null)
        {
            // Requires Create permission; authResult is handed to SaveChanges below when the new
            // row is written.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Create);
            AdvancedPriceListView view = null;

            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // The department is projected into a Departments holding only Id and CompanyId,
                // which is all that later steps use. CompanyId scopes the client RefNo lookup, and
                // Id goes into the duplicate checks and the new row.
                Departments dept = null;

                if (useDeptRefNo.HasValue && useDeptRefNo.Value)
                {
                    try
                    {
                        dept = ctx.Departments.Where(opt => opt.RefNo == departmentId && opt.RecordDeleted == false)
                            .Select(opt => new Departments{Id = opt.Id, CompanyId = opt.CompanyId}).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple departments are associated with refno {departmentId}, Please use DepartmentId to complete this request", ex));
                    }

                    if (dept == null)
                    {
                        throw new EntityNotFoundException($"Unable to locate an active department associated with refno {departmentId}");
                    }

                    departmentId = dept.Id;
                }
                else
                {
                    // Without the RefNo flag the department must exist by Id and not be
                    // soft-deleted, which is stricter than the existence check in GET and DELETE.
                    dept = ctx.Departments.Where(opt => opt.Id == departmentId && opt.RecordDeleted == false)
                        .Select(opt => new Departments{Id = opt.Id, CompanyId = opt.CompanyId}).SingleOrDefault();

                    if (dept == null)
                    {
                        throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
                    }
                }

                if (request.ClientRefNo.HasValue)
                
                {
                    try
                    {
                        // The client RefNo lookup here is scoped to the department's company
                        // instead of filtering on RecordDeleted, so the same RefNo in another
                        // company does not count as a multiple match.
                        request.ClientId = ctx.Clients.Where(opt => opt.RefNo == request.ClientRefNo && opt.CompanyId == dept.CompanyId)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple clients are associated with RefNo {request.ClientRefNo}, please use ClientId to complete request", ex));
                    }

                    if (request.ClientId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active client associated with RefNo {request.ClientRefNo}"));
                    }
                }

                if (request.ProjectRefNo.HasValue)
                {
                    try
                    {
                        request.ProjectId = ctx.Projects.Where(opt => opt.RefNo == request.ProjectRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple projects are associated with refno {request.ProjectRefNo}, Please use ProjectId to complete this request", ex));
                    }

                    if (request.ProjectId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active project associated with refno {request.ProjectRefNo}"));
                    }
                }

                // A PriceListRefNo, when given, overwrites any PriceListId in the request with the
                // Id of the single non-deleted price list carrying it.
                if (request.PriceListRefNo.HasValue)
                {
                    try
                    {
                        request.PriceListId = ctx.PriceLists
                            .Where(opt => opt.RefNo == request.PriceListRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple price lists are associated with refno {request.PriceListRefNo}, Please use PriceListId to complete this request", ex));
                    }

                    if (request.PriceListId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active pricelist associated with refno {request.PriceListRefNo}"));
                    }
                }

                // Explicit Ids, or Ids just resolved from RefNos, are checked for existence only;
                // these checks do not filter on RecordDeleted.
                if (request.ClientId != null)
                {
                    if (!ctx.Clients.Any(opt => opt.Id == request.ClientId))
                    {
                        return BadRequest(new ErrorResultView("Invalid Input", $"ClientId {request.ClientId} does not exist"));
                    }
                }

                if (request.ProjectId != null)
                {
                    if (!ctx.Projects.Any(opt => opt.Id == request.ProjectId))
                    {
                        return BadRequest(new ErrorResultView("Invalid Input", $"ProjectId {request.ProjectId} does not exist"));
                    }
                }

                // A price list is mandatory: the request must end up with a PriceListId, either
                // directly or via PriceListRefNo, or it is rejected here.
                if (request.PriceListId != null)
                {
                    if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
                    {
                        return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist"));
                    }
                }
                else
                {
                    return BadRequest(new ErrorResultView("Invalid Input", "PriceList must be defined by either PriceListId or PriceListRefNo"));
                }

                // A link needs at least one owner; a request naming both a client and a project is
                // accepted and produces one row carrying both.
                if (request.ClientId == null && request.ProjectId == null)
                {
                    return BadRequest(new ErrorResultView("Invalid Input", "Either Client or Project must be specified to apply an advanced pricelist"));
                }

                // Duplicates are checked per owner against live rows in this department. With
                // ClientId 5 and ProjectId 9, the request fails if any active row already exists
                // for client 5 or for project 9, even if that row names a different partner.
                if (request.ClientId != null)
                {
                    if (ctx.ClientsProjectsPriceLists.Any(opt => opt.DepartmentId == dept.Id && opt.ClientId == request.ClientId && 
                            opt.RecordDeleted == false))
                    {
                        return BadRequest(new ErrorResultView("Duplicate Entry", $"An entry for ClientId {request.ClientId} already exists for DepartmentId {dept.Id}"));
                    }
                }

                if (request.ProjectId != null)
                {
                    if (ctx.ClientsProjectsPriceLists.Any(opt => opt.DepartmentId == dept.Id && opt.ProjectId == request.ProjectId && 
                                                                 opt.RecordDeleted == false))
                    {
                        return BadRequest(new ErrorResultView("Duplicate Entry", $"An entry for ProjectId {request.ProjectId} already exists for DepartmentId {dept.Id}"));
                    }
                }

                // Timestamps come from the request when supplied, otherwise from the current UTC
                // time; new rows always start live.
                ClientsProjectsPriceLists entry = new ClientsProjectsPriceLists
                {
                    RecordCreated = request.RecordCreated ?? DateTime.UtcNow,
                    RecordEdited = request.RecordEdited ?? DateTime.UtcNow,
                    RecordDeleted = false,
                    ClientId = request.ClientId,
                    ProjectId = request.ProjectId,
                    DepartmentId = dept.Id,
                    PriceListId = request.PriceListId
                };

                ctx.ClientsProjectsPriceLists.Add(entry);
                // Writes through the SaveChanges overload that takes the authorization result and
                // yard, rather than the plain EF Core call.
                ctx.SaveChanges(authResult, yardId);

                // The view is built from the saved entity; navigation properties were not loaded
                // here, so the view sees only what the entry itself holds.
                view = new AdvancedPriceListView(entry);
            }

            // Responds with 201 and the view as the body; no Location header is set.
            return StatusCode(201, view);
        }
        
        // PUT /v1/departments/{yardId}/{departmentId}/PriceLists
        /// <summary>
        /// Update the advanced pricelist for the specified client or project with in the department
        /// </summary>
        /// <param name="yardId">The yardId</param>
        /// <param name="departmentId">The departmentId</param>
        /// <param name="useDeptRefNo">Flag indicating whether to use the departmentId as a departmentId or RefNo</param>
        /// <param name="request">The request model</param>
        /// <returns>The updated advanced price list views</returns>
        [HttpPut]
        [ProducesResponseType(typeof(AdvancedPriceListView[]), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> PutDepartmentPriceLists([FromRoute] int yardId, [FromRoute] int departmentId,
            [FromBody] AdvancedPriceListRefRequest request, [FromQuery] bool? useDeptRefNo = null)
        {
            // Requires Update permission for the link table in this yard.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Update);
            List<AdvancedPriceListView> priceListView = new List<AdvancedPriceListView>();

            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                Departments dept = null;

                if (useDeptRefNo.HasValue && useDeptRefNo.Value)
                {
                    try
                    {
                        dept = ctx.Departments.Where(opt => opt.RefNo == departmentId && opt.RecordDeleted == false)
                            .Select(opt => new Departments{Id = opt.Id, CompanyId = opt.CompanyId}).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple departments are associated with refno {departmentId}, Please use DepartmentId to complete this request", ex));
                    }

                    if (dept == null)
                    {
                        throw new EntityNotFoundException($"Unable to locate an active department associated with refno {departmentId}");
                    }

                    departmentId = dept.Id;
                }
                else
                {
                    dept = ctx.Departments.Where(opt => opt.Id == departmentId && opt.RecordDeleted == false)
                        .Select(opt => new Departments{Id = opt.Id, CompanyId = opt.CompanyId}).SingleOrDefault();

                    if (dept == null)
                    {
                        throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
                    }
                }

                if (request.ClientRefNo.HasValue)
                {
                    try
                    {
                        request.ClientId = ctx.Clients.Where(opt => opt.RefNo == request.ClientRefNo && opt.CompanyId == dept.CompanyId)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple clients are associated with RefNo {request.ClientRefNo}, please use ClientId to complete request", ex));
                    }

                    if (request.ClientId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active client associated with RefNo {request.ClientRefNo}"));
                    }
                }

                if (request.ProjectRefNo.HasValue)
                {
                    try
                    {
                        request.ProjectId = ctx.Projects.Where(opt => opt.RefNo == request.ProjectRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple projects are associated with refno {request.ProjectRefNo}, Please use ProjectId to complete this request", ex));
                    }

                    if (request.ProjectId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active project associated with refno {request.ProjectRefNo}"));
                    }
                }

                if (request.PriceListRefNo.HasValue)
                {
                    try
                    {
                        request.PriceListId = ctx.PriceLists
                            .Where(opt => opt.RefNo == request.PriceListRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple price lists are associated with refno {request.PriceListRefNo}, Please use PriceListId to complete this request", ex));
                    }

                    if (request.PriceListId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active pricelist associated with refno {request.PriceListRefNo}"));
                    }
                }

                // In an update, PriceListId is the new price list that matching rows will point
                // to. It must exist, and leaving out both PriceListId and PriceListRefNo rejects
                // the request.
                if (request.PriceListId != null)
                {
                    if (!ctx.PriceLists.Any(opt => opt.Id == request.PriceListId))
                    {
                        return BadRequest(new ErrorResultView("Invalid Input", $"PriceListId {request.PriceListId} does not exist"));
                    }
                }
                else
                {
                    return BadRequest(new ErrorResultView("Invalid Input", "PriceList must be defined by either PriceListId or PriceListRefNo"));
                }

                // Client and project select which rows to repoint, so at least one is required.
                // Their Ids are not looked up for existence here, so an unknown Id just matches no
                // rows and ends in the not-found response below.
                if (request.ClientId == null && request.ProjectId == null)
                {
                    return BadRequest(new ErrorResultView("Invalid Input", "Either Client or Project must be specified to modify an advanced pricelist"));
                }

                // Tracked query, so changes to the loaded entities are saved by SaveChanges. It
                // does not filter on RecordDeleted, so soft-deleted links that match are repointed
                // too.
                var query = ctx.ClientsProjectsPriceLists.Where(opt => opt.DepartmentId == departmentId);

                // When both selectors are given, both must match. ClientId 5 alone repoints every
                // row for client 5 in the department, whatever its project.
                if (request.ProjectId != null)
                {
                    query = query.Where(opt => opt.ProjectId == request.ProjectId);
                }

                if (request.ClientId != null)
                {
                    query = query.Where(opt => opt.ClientId == request.ClientId);
                }

                List<ClientsProjectsPriceLists> entries = query.ToList();

                // No matching rows returns 400 rather than creating one; this PUT never inserts.
                if (entries.Count() == 0)
                {
                    return BadRequest(new ErrorResultView("Entries Not Found", "Unable to locate any entries that match the request conditions"));
                }

                // Only the price list and the edit timestamp change; client, project, department
                // and RecordCreated are left as they were.
                entries.ForEach(entry =>
                {
                    entry.PriceListId = request.PriceListId;
                    entry.RecordEdited = DateTime.UtcNow;
                });
                
                ctx.SaveChanges(authResult, yardId);
                
                // Views are built from the same tracked entities after saving, so they show the
                // new PriceListId.
                entries.ForEach(result => priceListView.Add(new AdvancedPriceListView(result)));
            }

            return Ok(priceListView);
        }
        
        // DELETE /v1/departments/{yardId}/{departmentId}/PriceLists
        /// <summary>
        /// Remove a pricelist from a department
        /// </summary>
        /// <param name="yardId">The yardId</param>
        /// <param name="departmentId">The departmentId</param>
        /// <param name="projectId">The project Id to remove from</param>
        /// <param name="projectRefNo">The project RefNo to remove from</param>
        /// <param name="clientId">The client Id to remove from</param>
        /// <param name="clientRefNo">The client RefNo to remove from</param>
        /// <param name="useDeptRefNo">Flag indicating whether to use the departmentId as a departmentId or RefNo</param>
        /// <returns>The removed advanced price list views</returns>
        [HttpDelete]
        [ProducesResponseType(typeof(AdvancedPriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        public async Task<IActionResult> PutDepartmentPriceList([FromRoute] int yardId, [FromRoute] int departmentId,
            [FromQuery] int? projectId = null, [FromQuery] int? projectRefNo = null, [FromQuery] int? clientId = null, 
            [FromQuery] int? clientRefNo = null, [FromQuery] bool? useDeptRefNo = null)
        {
            // Requires Delete permission; deletion is soft, setting RecordDeleted rather than
            // removing rows.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Delete);
            List<AdvancedPriceListView> priceListView = new List<AdvancedPriceListView>();

            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                if (useDeptRefNo.HasValue && useDeptRefNo.Value)
                {
                    int? deptId;

                    try
                    {
                        deptId = ctx.Departments.Where(opt => opt.RefNo == departmentId && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple departments are associated with refno {departmentId}, Please use DepartmentId to complete this request", ex));
                    }

                    if (deptId is null)
                    {
                        throw new EntityNotFoundException($"Unable to locate an active department associated with refno {departmentId}");
                    }

                    // From here on departmentId holds the department Id, not the RefNo the caller
                    // sent.
                    departmentId = deptId.Value;
                }

                // projectRefNo and clientRefNo resolve to Ids and overwrite any projectId or
                // clientId passed alongside, as in GET.
                if (projectRefNo.HasValue)
                {
                    try
                    {
                        projectId = ctx.Projects.Where(opt => opt.RefNo == projectRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple projects are associated with refno {projectRefNo}, Please use ProjectId to complete this request", ex));
                    }

                    if (projectId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active project associated with refno {projectRefNo}"));
                    }
                }

                if (clientRefNo.HasValue)
                {
                    try
                    {
                        clientId = ctx.Clients.Where(opt => opt.RefNo == clientRefNo.Value && opt.RecordDeleted == false)
                            .Select(opt => opt.Id).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView("Multiple entities match conditions",
                            $"Multiple clients are associated with refno {clientRefNo}, Please use ClientId to complete this request", ex));
                    }

                    if (clientId is null or 0)
                    {
                        return BadRequest(new ErrorResultView("Entity Not Found", $"Unable to locate an active client associated with refno {clientRefNo}"));
                    }
                }

                // Existence check on the department Id, ignoring RecordDeleted.
                if (!ctx.Departments.Any(opt => opt.Id == departmentId))
                {
                    throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");
                }

                // Refuses a request that would match every link in the department; a client or a
                // project must narrow it.
                if (clientId == null && projectId == null)
                {
                    return BadRequest(new ErrorResultView("Invalid Input", "Either Client or Project must be specified to remove an advanced pricelist"));
                }

                // Not limited to live rows, so matching rows that are already soft-deleted are
                // marked again and their RecordEdited refreshed; with both client and project
                // given, both must match.
                var query = ctx.ClientsProjectsPriceLists.Where(opt => opt.DepartmentId == departmentId);

                if (projectId.HasValue)
                {
                    query = query.Where(opt => opt.ProjectId == projectId);
                }

                if (clientId.HasValue)
                {
                    query = query.Where(opt => opt.ClientId == clientId);
                }

                // The authorization filter is applied before loading; the loaded entities stay
                // tracked, so the flag changes below are saved.
                List<ClientsProjectsPriceLists> results = authResult.FilterQuery(query, yardId).ToList();

                if (results.Count() == 0)
                {
                    return BadRequest(new ErrorResultView("Entries Not Found", "Unable to locate any entries that match the request conditions"));
                }

                // Soft delete: the row stays in the table with RecordDeleted set. GET then hides
                // it unless showDeleted=true, and the create duplicate check ignores it, so that
                // client or project can get a new entry.
                results.ForEach(entry =>
                {
                    entry.RecordDeleted = true;
                    entry.RecordEdited = DateTime.UtcNow;
                });

                // A failure while saving is returned as 500 with the exception wrapped in the
                // ErrorResultView, instead of propagating.
                try
                {
                    ctx.SaveChanges(authResult, yardId);
                }
                catch (Exception ex)
                {
                    return StatusCode(500, new ErrorResultView("Unable to create entry", "Exception thrown while attempting to write changes to database", ex));
                }
                // Views are built after the save and so report RecordDeleted as true.
                results.ForEach(result => priceListView.Add(new AdvancedPriceListView(result)));
            }

            return Ok(priceListView);
        }
    }
}
