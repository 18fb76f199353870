/*
 * Lists, creates and soft-deletes the department restrictions on one product in a yard. Each
 * restriction is a DepartmentProductRestrictions row that links the product to a department. Every
 * action first authorizes the request against the Products table for the yard. It then loads the
 * product and checks object-level permission on it before touching any restriction. Deleting only
 * sets RecordDeleted and stamps RecordEdited. Both the create duplicate check and the delete
 * lookup ignore rows already flagged, so a department can be restricted again after its
 * restriction is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Authorization;

namespace PelraRio.Controllers.Telretia.v2;

/// <summary>
/// The yardId selects the yard database, and productId names the product that owns the
/// restrictions.
/// </summary>
[Route("api/telretia/v2/{yardId}/Products/{productId}/Restrictions")]
[ApiController]
[ApiExplorerSettings(GroupName = "General_V2")]
[Produces("application/json")]
public class ProductsRestrictionsController : ControllerBase
{
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;

    /// <summary>
    /// Constructor for product restrictions controller
    /// </summary>
    /// <param name="ixdero"></param>
    public ProductsRestrictionsController(iW8SettingsSecurityContext ixdero)
    {
        _ixdero = ixdero;
        _authSvc = new TelretiaAuthorization(ixdero, null);
    }

    /// <summary>
    /// Gets a list of department restrictions for the given product
    /// </summary>
    /// <param name="yardId">Yard Id the product resides in</param>
    /// <param name="productId">Id of the Product</param>
    /// <param name="showDeleted">False if deleted records should not be returned</param>
    /// <param name="page">Page Number to view</param>
    /// <param name="pageSize">Number of records to return per page.</param>
    /// <returns></returns>
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<ProductRestrictionView>), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public async Task<IActionResult> GetProductRestrictions([FromRoute] int yardId, [FromRoute] int productId,
        [FromQuery] bool showDeleted = false, [FromQuery] int? page = 1, [FromQuery] int? pageSize = 25)
    {
        // Table-level read access on Products is checked here, before the product is loaded. The
        // object-level check on the loaded product follows below.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Read);

        var results = new List<ProductRestrictionView>();

        // The context is disposed at the end of this block, which is after every matching row has
        // been materialized into results.
        using (var ctx = new DBAccess().GetContext(yardId))
        {
            // A missing product returns a 404 result directly instead of throwing, so the
            // permission check below runs only for an existing product.
            var dbProduct = await ctx.Products.FirstOrDefaultAsync(opt => opt.Id == productId);

            if (dbProduct is null)
                return NotFound(new ErrorResultView("Entity Not Found", $"Product Id {productId} does not exist"));

            if (!authResult.HasObjectPermission(dbProduct, AuthTablePermissions.Read, yardId))
                throw new InsufficientPermissionsException("User does not have read permissions for this entity");

            // Product and Department are eagerly loaded so the ProductRestrictionView constructor
            // can read them.
            var res =
                ctx.DepartmentProductRestrictions
                .Include(opt => opt.Product)
                .Include(opt => opt.Department)
                .Where(opt => opt.ProductId == productId);

            if (!showDeleted)
                res = res.Where(opt => opt.RecordDeleted == false);

            // All matching restrictions are materialized into a list here, and paging is applied
            // to that list afterwards.
            results = await res
                .Select(opt => new ProductRestrictionView(opt))
                .ToListAsync();
        }

        // Paging runs in memory over the full list. For example, with 60 rows, page 3 and pageSize
        // 25, the code skips 50 and takes 10, giving TotalResults 60 and RecordsReturned 10.
        var viewModel = new SearchResultsView<ProductRestrictionView>
        {
            MetaData = new ResultsMetaView
            {
                PageNumber = page.Value,
                PageSize = pageSize.Value,
                TotalResults = results.Count,
                RecordsReturned = results.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).Count()
            },
            Results = results.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToArray()
        };

        return Ok(viewModel);
    }

    /// <summary>
    /// Create a new department restriction
    /// </summary>
    /// <param name="yardId">Yard Id where the Product is located</param>
    /// <param name="productId">Product Id to which the restriction will be applied</param>
    /// <param name="restrictionRequest">Object representing the Department Restriction</param>
    /// <returns></returns>
    [HttpPost]
    [ProducesResponseType(typeof(ProductRestrictionView), 201)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public async Task<IActionResult> PostProductRestriction([FromRoute] int yardId, [FromRoute] int productId,
        [FromBody] CreateDepartmentRestrictionRequest restrictionRequest)
    {
        // Creating a restriction requires Create permission on the Products table.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Create);

        // The entity is built before the context opens. RecordCreated and RecordEdited both take
        // the request's RecordCreated when it is supplied, and otherwise take the current UTC
        // time.
        var dbRestriction = new DepartmentProductRestrictions()
        {
            RecordCreated = restrictionRequest.RecordCreated ?? DateTime.UtcNow,
            RecordEdited = restrictionRequest.RecordCreated ?? DateTime.UtcNow,
            RecordDeleted = false,
            DepartmentId = restrictionRequest.DepartmentId,
            ProductId = productId
        };

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            var dbProduct = ctx.Products.FirstOrDefault(opt => opt.Id == productId);

            if (dbProduct is null)
                return NotFound(new ErrorResultView("Entity Not Found", $"Product Id {productId} does not exist"));

            if (!authResult.HasObjectPermission(dbProduct, AuthTablePermissions.Create, yardId))
                throw new InsufficientPermissionsException(
                    "User does not have write permissions to this product");

            // An unknown DepartmentId gives 400, not 404, because the id comes from the request
            // body and not from the route.
            if (!ctx.Departments.Any(opt => opt.Id == restrictionRequest.DepartmentId))
                return BadRequest(new ErrorResultView("Invalid Input",
                    $"DepartmentId {restrictionRequest.DepartmentId} does not exist"));

            // Only rows whose RecordDeleted is not true count as duplicates, so a soft-deleted
            // restriction does not block a new one for the same department.
            if (ctx.DepartmentProductRestrictions.Any(opt =>
                    opt.DepartmentId == restrictionRequest.DepartmentId && opt.ProductId == productId &&
                    opt.RecordDeleted != true))
                return BadRequest(new ErrorResultView("Invalid Input",
                    $"Restriction for department id {restrictionRequest.DepartmentId} already exists for product id {productId}"));

            ctx.DepartmentProductRestrictions.Add(dbRestriction);

            try
            {
                // Any exception during the save becomes a 400 response that carries the exception
                // in the error view.
                await ctx.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                return StatusCode(400, new ErrorResultView("Unable to save changes",
                    "Exception thrown while attempting to write changes to database", ex));
            }
        }

        // The response view is built from the same entity instance that was added and saved.
        return StatusCode(201, new ProductRestrictionView(dbRestriction));
    }

    /// <summary>
    /// Performs a soft delete on the product restriction
    /// </summary>
    /// <param name="yardId"></param>
    /// <param name="productId"></param>
    /// <param name="departmentId"></param>
    /// <returns></returns>
    [HttpDelete("Departments/{departmentId}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public async Task<IActionResult> DeleteProductRestriction([FromRoute] int yardId, [FromRoute] int productId,
        [FromRoute] int departmentId)
    {
        // Deleting checks the same Create permission on Products that creating does.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Create);

        using (var ctx = new DBAccess().GetContext(yardId))
        {
            // The Include loads the product's restrictions, so the match below searches the loaded
            // collection, and this context tracks the flag change made to the entity.
            var dbProduct = ctx.Products.Include(opt => opt.DepartmentProductRestrictions)
                .FirstOrDefault(opt => opt.Id == productId);

            if (dbProduct is null)
                return NotFound(new ErrorResultView("Entity Not Found", $"Product Id {productId} does not exist"));

            // A missing product and a missing department both give 404. Both are checked before
            // the object-level permission check.
            if (!ctx.Departments.Any(opt => opt.Id == departmentId))
                return NotFound(new ErrorResultView("Entity Not Found", $"Department Id {departmentId} does not exist"));

            if (!authResult.HasObjectPermission(dbProduct, AuthTablePermissions.Create, yardId))
                throw new InsufficientPermissionsException(
                    "User does not have write permissions for this product");

            // Restrictions that are already deleted are skipped, so deleting the same restriction
            // twice returns 404 the second time.
            var dbRestriction = dbProduct.DepartmentProductRestrictions.FirstOrDefault(opt =>
                opt.DepartmentId == departmentId && opt.RecordDeleted != true);

            if (dbRestriction is null)
                return NotFound(new ErrorResultView("Invalid Request",
                    $"Restriction for product id {productId} in department id {departmentId} does not exist"));

            // The row stays in the table with its flag set, which is why the list action can still
            // return it when showDeleted is true.
            dbRestriction.RecordDeleted = true;
            dbRestriction.RecordEdited = DateTime.UtcNow;

            try
            {
                await ctx.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // A save failure here returns 500, while the same failure in the create action
                // returns 400.
                return StatusCode(500, new ErrorResultView("Unable to save changes",
                    "Exception thrown while attempting to write changes to database", ex));
            }
        }

        return NoContent();
    }
}
