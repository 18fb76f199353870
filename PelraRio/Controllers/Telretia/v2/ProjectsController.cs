/*
 * HTTP endpoints for the projects of one yard: a filtered and paged list, lookup by id, create,
 * full replace, JSON Patch, delete, and a paged list of project types. Each action first checks
 * the caller against the Projects table, or through a separate overload for project types, and
 * only then opens a database context for the yard in the route. Single-record actions load the
 * row, check the caller's rights on that object, change it, and save through
 * SaveChanges(authResult, yardId). The injected settings context is shared by the authorization
 * helper and by two of the context builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2;

[Route("api/telretia/v2/{yardId}/[controller]")]
[ApiExplorerSettings(GroupName = "General_V2")]
[ApiController]
public class ProjectsController : ControllerBase
{
    /// <summary>
    /// Settings and security context from dependency injection; the constructor hands it to the
    /// authorization helper, and GetProjectsAsync and GetProjectTypes pass it when building the
    /// yard context.
    /// </summary>
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;

    public ProjectsController(iW8SettingsSecurityContext ixdero)
    {
        _ixdero = ixdero;
        // The helper is built once per controller instance over the same settings context, so
        // every action authorizes through it.
        _authSvc = new TelretiaAuthorization(ixdero);
    }


    #region GETs
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView< ProjectViewV2 >), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public async Task<IActionResult> GetProjectsAsync([FromRoute] int yardId, [FromQuery] bool showDeleted = false, [FromQuery] string? search = null,
        [FromQuery] int? refNo = null, [FromQuery] int? clientId = null, [FromQuery] int[]? clientRefNo = null, [FromQuery] int? companyId = null, [FromQuery] int? page = 1, [FromQuery] int? pageSize = 50)
    {
        // Table-level Read check happens before any yard data is touched; the returned result is
        // reused further down by FilterQuery to restrict which rows the caller sees.
        var authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(Projects), AuthTablePermissions.Read);
        
        var projectViews = new List<ProjectViewV2>();
        SearchResultsView<ProjectViewV2>? output = null;

        await using (var ctx = ContextBuilder.CreateW8Context(yardId, _ixdero))
        {
            // Related client, supplier, haulier, product, unit, price list, post code and type
            // rows are eager-loaded in the same query as the projects.
            var dbQuery = ctx.Projects
                .Include(opt => opt.Product.Unit)
                .Include(opt => opt.PriceList)
                .Include(opt => opt.PostCodes)
                .Include(opt => opt.Client)
                .Include(opt => opt.ProjectSupplier)
                .Include(opt => opt.ProjectHaulier)
                .Include(opt => opt.ProjectType)
                .AsQueryable();

            #region Filters

            // Rows flagged RecordDeleted are dropped unless the caller asks for them with
            // showDeleted=true.
            if (!showDeleted)
                dbQuery = dbQuery.Where(opt => opt.RecordDeleted == false);
            
            if (refNo != null)
                dbQuery = dbQuery.Where(project => project.RefNo == refNo);

            if (clientId != null)
                dbQuery = dbQuery.Where(project => project.ClientId == clientId);

            // An empty clientRefNo array is treated like no filter; otherwise a project is kept
            // only if it has a client whose RefNo is in the array. companyId is only applied
            // inside this branch, so it has no effect without clientRefNo; for example
            // clientRefNo=[12,15]&companyId=3 keeps projects of clients 12 or 15 that belong to
            // company 3.
            if (clientRefNo != null && clientRefNo.Length != 0)
            {
                dbQuery = dbQuery.Where(project => project.ClientId != null && clientRefNo.Contains(project.Client.RefNo));

                if (companyId != null)
                    dbQuery = dbQuery.Where(project => project.Client.CompanyId == companyId);
            }

            // Text search runs in memory: every row that passed the filters so far is loaded, then
            // matched case-insensitively by upper-casing both sides.
            if (!string.IsNullOrEmpty(search))
            {
                search = search.ToUpper();
                var dbRes = await dbQuery.ToListAsync();
                // RefNo is matched as a substring of its decimal text, so search "12" matches
                // RefNo 12, 112 and 1200; the result is wrapped back with AsQueryable so the
                // authorization filter below can take it either way.
                dbQuery = dbRes.Where(project => (project.Name?.ToUpper().Contains(search) ?? false)
                                || project.RefNo.ToString().Contains(search)
                                || (project.Code?.ToUpper().Contains(search) ?? false) // order code
                                || (project.Email?.ToUpper().Contains(search) ?? false)
                                || (project.Address1?.ToUpper().Contains(search) ?? false) // delivery address 1
                                || (project.Address2?.ToUpper().Contains(search) ?? false) // delivery address 2
                                || (project.OrderTxt?.ToUpper().Contains(search) ?? false)
                                || (project.Remarks?.ToUpper().Contains(search) ?? false))
                    .AsQueryable();
            }

            // Row-level restrictions from the authorization result are applied and everything is
            // materialized, so the total below counts only rows the caller may see, before paging.
            var dbRecords = authResult.FilterQuery<Projects>(dbQuery, yardId).ToList();
            var totalRecords = dbRecords.Count();

            output = new SearchResultsView<ProjectViewV2>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page.Value,
                    PageSize = pageSize.Value,
                    TotalResults = totalRecords
                }
            };

            // Paging is done on the in-memory list: page 3 with pageSize 50 skips 100 rows and
            // takes up to 50; a page past the end gives an empty result and RecordsReturned 0.
            dbRecords = dbRecords
                .Skip((page.Value - 1) * pageSize.Value)
                .Take(pageSize.Value).ToList();

            output.MetaData.RecordsReturned = dbRecords.Count();
            dbRecords.ToList().ForEach(proj=>{projectViews.Add(new ProjectViewV2(proj));});
            output.Results = projectViews.ToArray();

            #endregion
        }
        
        return Ok(output);
    }

    [HttpGet("{projectId}")]
    [ProducesResponseType(typeof(ProjectViewV2), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetProjectById([FromRoute] int yardId, [FromRoute] int projectId)
    {
        // Table-level Read check first; the object-level check further down needs the loaded
        // record, so it can only run after the query.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Projects), AuthTablePermissions.Read);
        ProjectViewV2? output = null;

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            Projects? project = ctx.Projects
                .Include(opt => opt.Client)
                .Include(opt => opt.PostCodes)
                .Include(opt => opt.ProjectSupplier)
                .Include(opt => opt.ProjectHaulier)
                .Include(opt => opt.Product)
                .Where(opt => opt.Id == projectId)
                .FirstOrDefault();

            // An unknown id ends the request with EntityNotFoundException before any permission
            // check on the object.
            if (project == null)
                throw new EntityNotFoundException($"Project Id {projectId} does not exist");

            // Check if user has permissions to this project
            if (!authResult.HasObjectPermission(project, AuthTablePermissions.Read, yardId))
                throw new InsufficientPermissionsException("User does not have read permissions for this project");

            output = new ProjectViewV2(project);
        }
            
        return Ok(output);
    }
    #endregion

    #region POST
    [HttpPost]
    [ProducesResponseType(typeof(ProjectViewV2),201)]
    [ProducesResponseType(typeof(ErrorResultView),400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult CreateProject([FromRoute] int yardId, [FromBody] ModifyProjectRequest projectRequest)
    {
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Projects), AuthTablePermissions.Create);
        ProjectViewV2? output = null;

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            // The entity is built from the request with access to the yard context, and Validate
            // runs before it is added, so validation happens ahead of Add and the save.
            Projects? newProject = new Projects().CreateFromRequest(projectRequest, ctx);
            newProject.Validate(ctx);

            ctx.Projects.Add(newProject);
            // Saving goes through the overload that receives the authorization result and yard id
            // rather than the plain EF save.
            ctx.SaveChanges(authResult, yardId);
            
            output = new ProjectViewV2(newProject);
        }
            
        // The view is built after the save, from the same entity instance that was saved, and
        // returned with status 201.
        return StatusCode(201, output);
    }
    #endregion

    #region PUT
    [HttpPut("{projectId}")]
    [ProducesResponseType(typeof(ProjectViewV2), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult PutProject([FromRoute] int yardId, [FromRoute] int projectId, [FromBody] ModifyProjectRequest projectRequest)
    {
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Projects), AuthTablePermissions.Update);
        ProjectViewV2? output = null;

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            // Find looks the project up by primary key; no related entities are included here.
            Projects? projectToUpdate = ctx.Projects.Find(projectId);

            if (projectToUpdate == null)
                throw new EntityNotFoundException($"Unable to locate project by id {projectId}");

            // Check if user has permissions to this project
            if (!authResult.HasObjectPermission(projectToUpdate, AuthTablePermissions.Update, yardId))
                throw new InsufficientPermissionsException("User does not have update permissions for this project");

            // Every field is overwritten from the request body, then saved; the record must
            // already exist and pass the object-level Update check.
            projectToUpdate.ReplaceAllFields(projectRequest, ctx);

            ctx.SaveChanges(authResult, yardId);

            output = new ProjectViewV2(projectToUpdate);
        }

        return Ok(output);
    }
    #endregion

    #region PATCH
    [HttpPatch("{projectId}")]
    [ProducesResponseType(typeof(ProjectViewV2), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult PatchProject([FromRoute] int yardId, [FromRoute] int projectId, [FromBody] JsonPatchDocument? patchDoc)
    {
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Projects), AuthTablePermissions.Update);
        ProjectViewV2? output = null;

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            Projects? projectToPatch = ctx.Projects.Find(projectId);
            
            if (projectToPatch == null)
                throw new EntityNotFoundException($"Unable to locate project by id {projectId}");

            // Check if user has permissions to this project
            if (!authResult.HasObjectPermission(projectToPatch, AuthTablePermissions.Update, yardId))
                throw new InsufficientPermissionsException("User does not have update permissions for this project");

            // The JSON Patch operations are applied directly to the tracked entity, so the save
            // below persists whatever the patch changed.
            projectToPatch.Patch(patchDoc);

            // Just in-case the user is setting an or leaving a field as null
            projectToPatch.Validate(ctx);

            ctx.SaveChanges(authResult, yardId);

            output = new ProjectViewV2(projectToPatch);
        }

        return Ok(output);
    }
    #endregion

    #region DELETE
    [HttpDelete("{projectId}")]
    [ProducesResponseType(typeof(ProjectViewV2), 204)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult DeleteProject([FromRoute] int yardId, [FromRoute] int projectId)
    {

        // Deleting is authorized with Update permission, both at table level here and on the
        // object below; no Delete permission is checked.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Projects), AuthTablePermissions.Update);

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            Projects? orderToDelete = ctx.Projects.Find(projectId);

            if (orderToDelete == null)
                throw new EntityNotFoundException($"Unable to locate project by id {projectId}");

            // Check if user has permissions to this project
            if (!authResult.HasObjectPermission(orderToDelete, AuthTablePermissions.Update, yardId))
                throw new InsufficientPermissionsException("User does not have update permissions for this project");

            // The entity's own Delete method decides how removal is done, and the save below
            // persists it; the response is 204 with no body.
            orderToDelete.Delete();

            ctx.SaveChanges(authResult, yardId);
        }

        return base.NoContent();
    }
    #endregion

    #region Project type
    [HttpGet("Types")]
    [ProducesResponseType(typeof(SearchResultsView< ProjectTypes >), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetProjectTypes([FromRoute] int yardId, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        // This overload takes a boolean instead of a table type and permission, so no Projects
        // table permission is required for listing types.
        var authResult = _authSvc.Authorize(Request, yardId, true);

        SearchResultsView<ProjectTypeView>? output = null;

        // This context is built through DBAccess with the settings context, unlike the other
        // single-record actions which use the parameterless DBAccess.
        using (var ctx = new DBAccess(_ixdero).GetContext(yardId))
        {
            var dbQuery = ctx.ProjectTypes.AsQueryable();

            if (!showDeleted)
                dbQuery = dbQuery.Where(projectType => projectType.RecordDeleted == false);            


            // Here counting and paging run as database queries on the IQueryable; page 2 with
            // pageSize 50 returns rows 51 to 100 of the non-deleted types.
            output = new SearchResultsView<ProjectTypeView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = dbQuery.Count()
                },

                Results = dbQuery
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(projectType => new ProjectTypeView(projectType))
                .ToArray()
            };
        }

        // Results was already materialized with ToArray inside the using block, so its length can
        // be read after the context is disposed.
        output.MetaData.RecordsReturned = output.Results.Length;

        return Ok(output);
    }
    #endregion
}
