/*
 * Serves the REST endpoints for departments within one yard: list, fetch, create, full replace,
 * JSON patch, delete and a card processing fee estimate. Each action first authorizes the request
 * for the yard in the route, then opens a yard-scoped W8 context inside a using block, so the
 * context is disposed before the response is returned. The list, single fetch and fee actions open
 * the context with a second argument of true, while the writing actions use the default. Writes
 * load the entity, check object-level permission, change it through entity methods, run Validate
 * and then call SaveChanges with the auth result. Only the list and single fetch attach a business
 * type, read from "BusinessType" rows in AppSettings.
 */
#nullable disable
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.General;
using PelraRio.Common.Extensions;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v2
{
	/// <summary>
	/// The yardId segment is bound by every action and passed to both authorization and context
	/// creation, so all data access is scoped to that yard.
	/// </summary>
	[Route("api/telretia/v2/{yardId}/[controller]")]
	[ApiExplorerSettings(GroupName = "General_V2")]
	[Produces("application/json")]
	[ApiController]
	public class DepartmentsController : ControllerBase
	{
		/// <summary>
		/// Supplies the per-yard context factory, and the constructor takes the authorization
		/// service from it once.
		/// </summary>
		private readonly iW8Bundle _iw8Bundle;
		private readonly TelretiaAuthorization _authSvc;

		public DepartmentsController(iW8Bundle ixdero)
		{
			this._iw8Bundle = ixdero;
			this._authSvc = ixdero.AuthSvc;
		}

		[HttpGet]
		[ProducesResponseType(typeof(SearchResultsView<DepartmentView>), StatusCodes.Status200OK)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		public ActionResult<SearchResultsView<DepartmentView>> GetDepartments([FromRoute] int yardId, [FromQuery] string? name = null, [FromQuery] int? refNo = null, [FromQuery] bool showDeleted = false, [FromQuery] int[]? ids = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
		{
			// The table-level read check runs before any query, and its result is used again below
			// to narrow the rows by ApplyAuthFilters.
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Read);

			SearchResultsView<DepartmentView>? response = null;

			using (var ctx = _iw8Bundle.CreateW8Context(yardId, true))
			{
				var deptQuery = ctx.Departments.AsQueryable();

				// An empty ids array is treated like a missing one, so no id filter is applied.
				if (ids != null && ids.Length > 0)
					deptQuery = deptQuery.Where(dept => ids.Contains(dept.Id));

				// Upper-casing both sides gives a case-insensitive substring match, so "sca"
				// matches "Scale House".
				if (!string.IsNullOrEmpty(name))
					deptQuery = deptQuery.Where(opt => opt.Name.ToUpper().Contains(name.ToUpper()));

				if (refNo.HasValue)
					deptQuery = deptQuery.Where(opt => opt.RefNo == refNo);

				// Comparing against true keeps every row not flagged as deleted, including rows
				// whose flag is null if the column allows it.
				if (!showDeleted)
					deptQuery = deptQuery.Where(opt => opt.RecordDeleted != true);

				// The whole filtered set is loaded before paging, so TotalResults counts every
				// match and Skip/Take run in memory; for 60 matches, page 3 and pageSize 25, 50
				// rows are skipped, 10 are returned and TotalResults is 60.
				var depts = deptQuery.ApplyAuthFilters(authResult, yardId).ToList();
				var departmentIds = depts.Select(dept => dept.Id).ToList();
				// Business types are fetched in one query for all filtered departments, not just
				// the current page.
				var types = ctx.AppSettings.Where(appSetting => appSetting.Name == "BusinessType" && appSetting.DepartmentId.HasValue && departmentIds.Contains(appSetting.DepartmentId.Value)).Select(appSetting => new { appSetting.DepartmentId, appSetting.Value }).ToList();
				// For each department, the Value of its first matching BusinessType row is
				// converted with ToInt(0); a department with no such row gets type 0.
				response = new SearchResultsView<DepartmentView>()
				{
					MetaData = new ResultsMetaView()
					{
						PageNumber = page,
						PageSize = pageSize,
						TotalResults = depts.Count
					},
					Results = depts.Skip((page - 1) * pageSize).Take(pageSize).Select(dept => new DepartmentView(dept, (BusinessTypes)(types.FirstOrDefault(types => types.DepartmentId == dept.Id)?.Value.ToInt(0) ?? 0))).ToArray()
				};
				// This is below PageSize on the last page and 0 for a page past the end.
				response.MetaData.RecordsReturned = response.Results.Length;
			}

			return Ok(response);
		}

		/// <summary>
		/// Returns a specific department by Id.
		/// </summary>
		/// <param name="departmentId"></param>
		/// <returns>A department object</returns>
		[HttpGet("{departmentId}")]
		[ProducesResponseType(typeof(DepartmentView), StatusCodes.Status200OK)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
		public async Task<IActionResult> GetDepartmentById([FromRoute] int yardId, [FromRoute] int departmentId)
		{
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Read);

			DepartmentView? response = null;
			using (var ctx = _iw8Bundle.CreateW8Context(yardId, true))
			{
				// FindAsync looks the row up by its primary key.
				var department = await ctx.Departments.FindAsync(departmentId);
				if (department == null)
					throw new EntityNotFoundException($"DepartmentId {departmentId} does not exist");

				// The object-level check runs only after the row is found, so a missing id reports
				// not found rather than forbidden.
				if (!authResult.HasObjectPermission(department, AuthTablePermissions.Read, yardId))
					throw new InsufficientPermissionsException("User does not have read permissions for this entity");

				var settings = new AppSettingsManager(ctx);
				// Only a setting stored for this department is read. Without one the type is 0, as
				// in the list.
				var departmentType = settings.GetAppSetting("BusinessType", 0, departmentId: department.Id);

				// int.Parse throws a FormatException if the stored Value is not an integer.
				response = new DepartmentView(department, (BusinessTypes)int.Parse(departmentType.Value));
			}

			return Ok(response);
		}

		[HttpPost]
		[ProducesResponseType(typeof(DepartmentView), StatusCodes.Status201Created)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
		public ActionResult<DepartmentView> CreateDepartment([FromRoute] int yardId, [FromBody] ModifyDepartmentRequest departmentRequest)
		{
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Write);

			// Invalid bodies are rejected with their ModelState errors before a context is opened.
			if (!ModelState.IsValid)
				return BadRequest(new ErrorResultView(ModelState));

			DepartmentView? response = null;

			using (var ctx = _iw8Bundle.CreateW8Context(yardId))
			{
				// The entity is built from the request with the context available, and it is
				// validated before it is added and saved.
				var dept = new Departments()
					.CreateFromRequest(departmentRequest, ctx);

				dept.Validate(ctx);

				ctx.Departments.Add(dept);
				// SaveChanges is given the auth result and yard together with the pending insert.
				ctx.SaveChanges(authResult, yardId);

				// Unlike the GET actions, this view is built without a business type.
				response = new DepartmentView(dept);
			}

			// The created department is returned with a 201 status and no Location header.
			return StatusCode(StatusCodes.Status201Created, response);
		}

		/// <summary>
		/// Updates the department by Id specified in the route with the values provided in the request body via full replace.
		/// </summary>
		/// <param name="departmentId"></param>
		/// <param name="departmentRequest"></param>
		/// <returns>A department object</returns>
		[HttpPut("{departmentId}")]
		[ProducesResponseType(typeof(DepartmentView), StatusCodes.Status200OK)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
		public ActionResult<DepartmentView> UpdateDepartment([FromRoute] int yardId, [FromRoute] int departmentId, [FromBody] ModifyDepartmentRequest departmentRequest)
		{
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Write);

			if (!ModelState.IsValid)
				return BadRequest(new ErrorResultView(ModelState));

			DepartmentView? response = null;
			using (var ctx = _iw8Bundle.CreateW8Context(yardId))
			{
				// The entity is loaded tracked, so the field changes below are saved by
				// SaveChanges.
				var department = ctx.Departments.FirstOrDefault(dept => dept.Id == departmentId);
				if (department == null)
					throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");

				if (!authResult.HasObjectPermission(department, AuthTablePermissions.Write, yardId))
					throw new InsufficientPermissionsException("User does not have write permissions for this entity");

				// Every field is overwritten from the request, and Validate then checks the result
				// before anything is saved.
				department.ReplaceAllFields(departmentRequest);
				department.Validate(ctx);

				ctx.SaveChanges(authResult, yardId);
				response = new DepartmentView(department);
			}

			return Ok(response);
		}

		/// <summary>
		/// Updates the department by Id specified in the route with the operations provided in the request body via patch.
		/// </summary>
		/// <param name="departmentId"></param>
		/// <param name="patchDoc"></param>
		/// <returns>A department object</returns>
		[HttpPatch("{departmentId}")]
		[ProducesResponseType(typeof(DepartmentView), StatusCodes.Status200OK)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
		public ActionResult<DepartmentView> PatchDepartment([FromRoute] int yardId, [FromRoute] int departmentId, [FromBody] JsonPatchDocument patchDoc)
		{
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Write);

			DepartmentView? response = null;
			using (var ctx = _iw8Bundle.CreateW8Context(yardId))
			{
				var department = ctx.Departments.FirstOrDefault(dept => dept.Id == departmentId);
				if (department == null)
					throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");

				if (!authResult.HasObjectPermission(department, AuthTablePermissions.Write, yardId))
					throw new InsufficientPermissionsException("User does not have write permissions for this entity");

				// A patch body is not checked through ModelState, so Validate on the patched
				// entity is the only check before saving.
				department.Patch(patchDoc);
				department.Validate(ctx);

				ctx.SaveChanges(authResult, yardId);
				response = new DepartmentView(department);
			}

			return Ok(response);
		}

		/// <summary>
		/// Deletes the department by Id specified in the route.
		/// </summary>
		/// <param name="departmentId"></param>
		/// <returns>No content</returns>
		[HttpDelete("{departmentId}")]
		[ProducesResponseType(StatusCodes.Status204NoContent)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
		[ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
		public ActionResult DeleteDepartment([FromRoute] int yardId, [FromRoute] int departmentId)
		{
			var authResult = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Write);

			using (var ctx = _iw8Bundle.CreateW8Context(yardId))
			{
				var department = ctx.Departments.FirstOrDefault(dept => dept.Id == departmentId);
				if (department == null)
					throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");

				if (!authResult.HasObjectPermission(department, AuthTablePermissions.Write, yardId))
					throw new InsufficientPermissionsException("User does not have write permissions for this entity");

				// The entity's own Delete method decides what removal means, and the SaveChanges
				// that follows persists it.
				department.Delete();
				ctx.SaveChanges(authResult, yardId);
			}

			return NoContent();
		}

		/// <summary>
		/// Calculates the fees that would be applied to a given total amount.
		/// </summary>
		/// <param name="departmentId"></param>
		/// <param name="totalAmount"></param>
		/// <returns></returns>
		[HttpGet("{departmentId}/Calculate/ProcessingFee")]
		[ProducesResponseType(typeof(ProcessingFeeView), StatusCodes.Status200OK)]
		[ProducesErrorResponseType(typeof(ErrorResultView))]
		public async Task<IActionResult> CalculateProcessingFee([FromRoute] int yardId, [FromRoute] int departmentId, [FromQuery] double? totalAmount = null)
		{
			// This authorization names no table or permission; access depends only on the two
			// flags, and either one is enough.
			var authResult = await _authSvc.AuthorizeAsync(Request, yardId);
			if (!authResult.IsIW8Administrator && !authResult.IsTelretiaEmployee)
				throw new InsufficientPermissionsException("User does not have admin permissions for this yard");

			// Only a missing amount is rejected here; zero and negative amounts go through to the
			// calculation.
			if (totalAmount == null)
				throw new InvalidInputException("totalAmount query parameter is required to calculate processing fee");

			// The charge is copied from the query value before the department is looked up.
			var response = new ProcessingFeeView()
			{
				ChargeAmount = (decimal?)totalAmount.Value
			};

			using (var ctx = _iw8Bundle.CreateW8Context(yardId, true))
			{
				// Find is synchronous here, although the action itself is async.
				var dept = ctx.Departments.Find(departmentId);
				if (dept == null)
					throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");

				// Both the settings and the fee are computed with the context's NumericDbVersion,
				// so the reported settings match the ones used for the fee.
				response.Settings = dept.GetProcessingFeeSettings(ctx.NumericDbVersion);
				response.ProcessingFee = dept.GetCardProcessingFee(Convert.ToDecimal(totalAmount.Value), ctx.NumericDbVersion);
				// This adds two decimal? values, so a ChargeAmount of 100 and a ProcessingFee of
				// 2.5 give 102.5, and a null fee would make the total null.
				response.EstimatedTotal = response.ChargeAmount + response.ProcessingFee;
			}

			return Ok(response);
		}
	}
}
