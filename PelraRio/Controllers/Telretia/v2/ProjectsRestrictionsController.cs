/*
 * Serves a project's department restrictions within a yard: a paged list, creating one, creating
 * many, and soft deleting one. Each action first authorizes the request against the yard and the
 * Projects table. It then opens a yard-specific WeighingSystemContext, loads the project, and
 * checks object-level permission on it. Only after that does it read or write
 * DepartmentProjectRestrictions rows. Both create paths reject a department that already has a
 * non-deleted restriction on the project, and delete only flags the row. The injected bundle is
 * the only shared state, supplying the auth service and the context factory.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Runtime.InteropServices.JavaScript;
using static System.Net.Mime.MediaTypeNames;

namespace PelraRio.Controllers.Telretia.v2
{
  /// <summary>
  /// yardId and projectId bind from this template for every action, including the Bulk and
  /// Departments/{departmentId} sub-routes.
  /// </summary>
  [Route("api/scaleit/v2/{yardId}/Projects/{projectId}/Restrictions")]
  [ApiController]
  [ApiExplorerSettings(GroupName = "General_V2")]
  [Produces("application/json")]
  [ProducesErrorResponseType(typeof(ErrorResultView))]
  public class ProjectsRestrictionsController : ControllerBase
  {
    /// <summary>
    /// Used by every action both for authorization through AuthSvc and for opening a per-yard
    /// database context through CreateW8Context.
    /// </summary>
    private readonly iW8Bundle _ixdero;

    public ProjectsRestrictionsController(iW8Bundle ixdero)
    {
      _ixdero = ixdero;
    }

    /// <summary>
    /// Gets restrictions for a specific project
    /// </summary>
    /// <param name="yardId">Unique Id of the yard the project resides in</param>
    /// <param name="projectId">Unique Id of the project</param>
    /// <param name="showDeleted">Whether or not to include deleted restrictions in results returned. Default 'false', set to 'true' to include restrictions that are marked as deleted</param>
    /// <param name="page">Page number to return (records value based on 'page number' multiplied by 'page size)</param>
    /// <param name="pageSize">Number of records/restrictions to return per page (records value based on 'page number' multiplied by 'page size')</param>
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<ProjectRestrictionView>),200)]
    public async Task<IActionResult> GetProjectRestrictions([FromRoute] int yardId, [FromRoute]int projectId, [FromQuery] bool showDeleted = false,
      [FromQuery] int? page = 1, [FromQuery] int? pageSize = 25)
    {
      // This is a table-level read check; the returned result is kept and used again below for the
      // object-level check once the project entity is loaded.
      var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(Projects), AuthTablePermissions.Read);
      List<ProjectRestrictionView> restrictions = new List<ProjectRestrictionView>();

      // The second argument is true here and false in every write action below.
      using (WeighingSystemContext ctx = _ixdero.CreateW8Context(yardId, true))
      {
        // The project must be loaded before HasObjectPermission can be called, so a missing
        // project raises not-found rather than returning an empty list.
        Projects? project = ctx.Projects.FirstOrDefault(opt => opt.Id == projectId);
        if (project is null)
        {
          throw new EntityNotFoundException($"Project Id {projectId} does not exist");
        }

        if (!authResult.HasObjectPermission(project, AuthTablePermissions.Read, yardId))
        {
          throw new InsufficientPermissionsException("User does not have read permissions for this entity");
        }

        IQueryable<DepartmentProjectRestrictions> restrictionsQuery = ctx.DepartmentProjectRestrictions
          .Include(opt=>opt.Project)
          .Include(opt=>opt.Department)
          .Where(opt=>opt.ProjectId == projectId);

        // Without this filter, rows marked RecordDeleted are returned alongside active ones for
        // the project.
        if (!showDeleted)
        {
          restrictionsQuery = restrictionsQuery.Where(opt => opt.RecordDeleted == false);
        }

        // The whole filtered set is materialized here, so the paging below runs in memory over
        // every row, not in the database.
        restrictions = restrictionsQuery.Select(opt => new ProjectRestrictionView(opt)).ToList();
      }
      //get total # of items
      int cartItemsCount = restrictions.Count();

      // Example: with 60 rows, page 2 and pageSize 25, Skip((2-1)*25) skips 25 rows and Take
      // returns rows 26–50, with TotalResults 60.
      SearchResultsView<ProjectRestrictionView> results = new SearchResultsView<ProjectRestrictionView>()
      {
        MetaData = new ResultsMetaView()
        {
          PageNumber = page!.Value,
          PageSize = pageSize!.Value,
          TotalResults = cartItemsCount,
          RecordsReturned = cartItemsCount > pageSize ? pageSize.Value : cartItemsCount
        },

        Results = restrictions.Skip((page.Value - 1) * pageSize.Value)
          .Take(pageSize!.Value).ToArray()
      };
      return Ok(results);
    }

    /// <summary>
    /// Creates a project restriction
    /// </summary>
    /// <param name="yardId">Unique Id of the yard the project resides in</param>
    /// <param name="projectId">Unique Id of the project to create the restriction for</param>
    /// <param name="restrictionRequest">Object containing the unique Id of the department to restrict and optionally a record created date</param>
    [HttpPost]
    [ProducesResponseType(typeof(ProjectRestrictionView), 201)]
    public async Task<IActionResult> CreateProjectRestriction([FromRoute] int yardId, [FromRoute]int projectId, [FromBody] CreateDepartmentRestrictionRequest restrictionRequest)
    {
      // Creating a restriction needs table-level write permission on Projects, checked before the
      // body is validated.
      var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(Projects), AuthTablePermissions.Write);

      // An invalid body returns 400 with the ModelState errors before any database work.
      if (!ModelState.IsValid)
      {
        return BadRequest(new ErrorResultView(ModelState));
      }
      
      // The entity is built before the context opens. RecordEdited takes the same value as
      // RecordCreated: the request's date if given, otherwise the current UTC time.
      DepartmentProjectRestrictions dbRestriction = new DepartmentProjectRestrictions
      {
        RecordCreated = restrictionRequest.RecordCreated ?? DateTime.UtcNow,
        RecordDeleted = false,
        RecordEdited = restrictionRequest.RecordCreated ?? DateTime.UtcNow,
        ProjectId = projectId,
        DepartmentId = restrictionRequest.DepartmentId
      };

      using (WeighingSystemContext ctx = _ixdero.CreateW8Context(yardId, false))
      {
        Projects? project = ctx.Projects.FirstOrDefault(opt => opt.Id == projectId);
        if (project is null)
        {
          throw new EntityNotFoundException($"ProjectId {projectId} does not exist");
        }

        if (!authResult.HasObjectPermission(project, AuthTablePermissions.Write, yardId))
        {
          throw new InsufficientPermissionsException("User does not have write permissions for this project");
        }

        // An unknown department yields a 400 response here rather than an exception.
        if (!ctx.Departments.Any(opt => opt.Id == restrictionRequest.DepartmentId))
        {
          return BadRequest(new ErrorResultView("Invalid Input", $"DepartmentId {restrictionRequest.DepartmentId} does not exist"));
        }

        // Soft-deleted rows are ignored, so a department whose restriction was deleted can be
        // restricted again; this adds a new row instead of reviving the old one.
        if (ctx.DepartmentProjectRestrictions.Any(opt => opt.DepartmentId == restrictionRequest.DepartmentId && opt.ProjectId == projectId && opt.RecordDeleted != true))
        {
          return BadRequest(new ErrorResultView("Invalid Input", $"Restriction for department id {restrictionRequest.DepartmentId} already exists for project id {projectId}"));
        }

        ctx.DepartmentProjectRestrictions.Add(dbRestriction);
        await ctx.SaveChangesAsync();
      }

      // The location passed to Created is an empty string; the body is built from the entity just
      // saved.
      return Created(string.Empty, new ProjectRestrictionView(dbRestriction));
    }

    /// <summary>
    /// Creates project restriction(s) in bulk/batches
    /// </summary>
    /// <param name="yardId">Unique Id of the yard the project resides in</param>
    /// <param name="projectId">Unique Id of the Project to create the restrictions for</param>
    /// <param name="restrictionRequests">List of restrictions to create</param>
    [HttpPost("Bulk")]
    [ProducesResponseType(typeof(List<ProjectRestrictionView>), 201)]
    public async Task<IActionResult> CreateProjectRestrictionBulk([FromRoute] int yardId,[FromRoute]int projectId, [FromBody] List<CreateDepartmentRestrictionRequest> restrictionRequests)
    {
      var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(Projects), AuthTablePermissions.Write);
      // All requests are mapped to entities up front using the same date rules as the single
      // create.
      List<DepartmentProjectRestrictions> restrictions = restrictionRequests.Select(request => new DepartmentProjectRestrictions
      {
        RecordCreated = request.RecordCreated ?? DateTime.UtcNow,
        RecordEdited = request.RecordCreated ?? DateTime.UtcNow,
        DepartmentId = request.DepartmentId,
        ProjectId = projectId,
        RecordDeleted = false
      }).ToList();


      using (WeighingSystemContext ctx = _ixdero.CreateW8Context(yardId, false))
      {
        Projects? project = ctx.Projects.FirstOrDefault(opt => opt.Id == projectId);
        if (project is null)
        {
          throw new EntityNotFoundException($"ProjectId {projectId} does not exist");
        }

        if (!authResult.HasObjectPermission(project, AuthTablePermissions.Write, yardId))
        {
          throw new InsufficientPermissionsException("User does not have write permissions for this project");
        }

        // Every department id is loaded once so that each request can be checked in memory.
        List<int> existingDepartmentIds = ctx.Departments
          .Select(dept => dept.Id)
          .Distinct()
          .ToList();

        // Only this project's non-deleted restrictions count as existing, matching the duplicate
        // rule of the single create.
        List<DepartmentProjectRestrictions> existingRestrictions = ctx.DepartmentProjectRestrictions
          .Where(itm => itm.ProjectId == projectId && itm.RecordDeleted == false)
          .ToList();

        // The first invalid item throws before AddRangeAsync runs, so a batch with any unknown
        // department or existing restriction saves nothing.
        restrictions.ForEach(itm =>
        {
          if (!existingDepartmentIds.Contains(itm.DepartmentId))
          {
            throw new InvalidInputException($"DepartmentId {itm.DepartmentId} does not exist");
          }

          if (existingRestrictions.Any(opt => opt.DepartmentId == itm.DepartmentId))
          {
            throw new InvalidOperationException($"Restriction for department id {itm.DepartmentId} already exists");
          }
        });

        // All new rows are added and then saved by a single SaveChangesAsync call.
        await ctx.DepartmentProjectRestrictions.AddRangeAsync(restrictions);
        await ctx.SaveChangesAsync();
      }

      // The response contains one view per created entity, in the same order as the request list.
      return Created(string.Empty, restrictions.Select(itm => new ProjectRestrictionView(itm)));
    }

    /// <summary>
    /// Soft deletes a project restriction
    /// </summary>
    /// <param name="yardId">Unique Id of the yard the project resides in</param>
    /// <param name="projectId">Unique Id of the project </param>
    /// <param name="departmentId">Unique Id of the department restriction to delete</param>
    [HttpDelete("Departments/{departmentId}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteProjectRestriction([FromRoute] int yardId, [FromRoute]int projectId, [FromRoute] int departmentId)
    {
      var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(Projects), AuthTablePermissions.Write);

      using (WeighingSystemContext ctx = _ixdero.CreateW8Context(yardId, false))
      {
        // Loads the project together with all of its restrictions, including deleted ones; the
        // active row is chosen in memory below.
        Projects? project = ctx.Projects.Include(opt=>opt.DepartmentProjectRestrictions).Where(opt => opt.Id == projectId).FirstOrDefault();
        if (project is null)
        {
          throw new EntityNotFoundException($"Project Id {projectId} does not exist");
        }

        // An unknown department reports not-found, checked before the user's permission on the
        // project.
        if (!ctx.Departments.Any(opt => opt.Id == departmentId))
        {
          throw new EntityNotFoundException($"Department Id {departmentId} does not exist");
        }

        if (!authResult.HasObjectPermission(project, AuthTablePermissions.Write, yardId))
        {
          throw new InsufficientPermissionsException("User does not have write permissions for this project");
        }

        // Only an active restriction matches, so deleting an already-deleted restriction reports
        // not-found.
        DepartmentProjectRestrictions? existingRestriction =
          project.DepartmentProjectRestrictions.FirstOrDefault(opt => (opt.DepartmentId == departmentId) && (opt.RecordDeleted != true));

        if (existingRestriction is null)
        {
          throw new EntityNotFoundException($"Restriction for project id {projectId} in department id {departmentId} does not exist");
        }

        // The row is kept and only flagged. It still appears in the list when showDeleted is true,
        // and no longer blocks creating a new restriction for the same department.
        existingRestriction.RecordDeleted = true;
        existingRestriction.RecordEdited = DateTime.UtcNow;
        await ctx.SaveChangesAsync();
      }

      // Success returns 204 with no body.
      return NoContent();
    }
  }
}
