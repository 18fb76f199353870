using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;


namespace PelraRio.Controllers.Telretia.v2
{
  [ApiController]
  [ApiExplorerSettings(GroupName = "General_V2")]
  [Route("api/telretia/v2/{yardId}/[controller]")]
  [Produces("application/json")]
  public class ProductsController : ControllerBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ProductsController"></see> class.
    /// </summary>
    /// <param name="ixdero"><see cref="iW8SettingsSecurityContext"></see> database connection</param>
    public ProductsController(iW8SettingsSecurityContext ixdero)
    {
      _ixdero = ixdero;
      // The authorization service shares the settings and security context that is injected into
      // this controller.
      _authSvc = new TelretiaAuthorization(ixdero, null);
    }
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;

    /// <summary>
    /// Searches products.
    /// </summary>
    /// <param name="yardId">The id of the yard to get these products from.</param>
    /// <param name="page">Page number to show</param>
    /// <param name="pageSize">Number of records to show per page</param>
    /// <param name="refNo">RefNo of the product</param>
    /// <param name="name">Name of the product</param>
    /// <param name="groupId">GroupId of who product belongs to</param>
    /// <param name="groupRefNo">GroupRefNo of who product belongs to</param>
    ///  <param name="showDeleted">Show deleted Products?</param>
    /// <param name="departmentId">The Id of the Department that the Products are assigned to (This takes into account any restricted product IDs for the list)</param>
    /// <param name="ids">The IDs of products to return from the search (an empty or null parameter will return all)</param>
    /// <param name="category">A list of product categories</param>
    /// <param name="search">Search filter string that will search the entire record</param>
    /// <param name="accountNo">AccountNo of the product</param>
    /// <returns>A paged list of products that match the search parameters (filters)</returns>
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<APIModels.Response.ProductView>), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 400)]
    public IActionResult GetProducts(
        [FromRoute] int yardId,   // required
        [FromQuery] int? refNo = null,
        [FromQuery] string name = null,
        [FromQuery] int? groupId = null,
        [FromQuery] int? groupRefNo = null,
        [FromQuery] bool? showDeleted = false,
        [FromQuery] int? departmentId = null,
        [FromQuery] string search = null,
        [FromQuery] string accountNo = null,
        [FromQuery] int[] category = null,
        [FromQuery] int[] ids = null,
        [FromQuery] int? page = 1,
        [FromQuery] int? pageSize = 50)
    {

      var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Read);

      // page and pageSize default to 1 and 50. Their .Value is read without a null check.
      var resultsMeta = new ResultsMetaView { PageNumber = page.Value, PageSize = pageSize.Value };
      var products = new List<APIModels.Response.ProductView>();

      using (var db = new DBAccess().GetContext(yardId))
      {
        // If no context can be built for the yard, the request fails with 500 before any query
        // runs.
        if (db == null)
        {
          return StatusCode(500, new ErrorResultView { ErrorReason = "Unable to create context", ErrorDetails = $"Unable to create context for yard {yardId}" });
        }

        IQueryable<Products> dbResults = db.Products.Include(product => product.Unit);

        
        // Only a non-empty ids array narrows the search. A null or empty array leaves all products
        // in play.
        if (ids?.Count() > 0)
        { dbResults = dbResults.Where(product => ids.Contains(product.Id)); }
        
        if (refNo != null)
        {
          dbResults = dbResults.Where(opt => opt.RefNo == refNo);
        }

        if (!string.IsNullOrEmpty(name))
        {
          dbResults = dbResults.Where(opt => opt.Name.ToUpper().Contains(name.ToUpper()));
        }

        if (groupRefNo != null)
        {
          // A group reference number replaces any groupId the caller also passed. An unknown
          // reference number is rejected with 400 rather than silently matching nothing.
          groupId = db.ProductGroups.FirstOrDefault(opt => opt.RefNo == groupRefNo.Value)?.Id;
          if (groupId == null)
            return BadRequest(new ErrorResultView { ErrorReason = "Invalid Parameters", ErrorDetails = $"Group Ref No provided ({groupRefNo.Value}) does not exist" });
        }

        if (groupId != null)
        {
          dbResults = dbResults.Where(opt => opt.ProductGroupId == groupId);
        }

        // By default deleted records are hidden. Only an explicit showDeleted=true includes them,
        // because the null default is replaced by false.
        if (showDeleted.Value == false)
        {
          dbResults = dbResults.Where(opt => opt.RecordDeleted == false);
        }

        // The category filter also applies only when at least one category is given. An empty
        // array matches every category.
        if(category != null)
        {
          if(category.Length > 0)
          {
            dbResults = dbResults.Where(product => category.Contains(product.Category));
          }
        }

        if (departmentId != null)
        {
          // The restricted ids are loaded into memory first and then used as an exclusion list.
          // Restrictions with a null ProductId are skipped, so they exclude nothing.
          var restrictedProductIds = db.DepartmentProductRestrictions.Where(opt => opt.DepartmentId == departmentId && opt.ProductId != null && opt.RecordDeleted != true).Select(opt => opt.ProductId.Value).ToList();
          dbResults = dbResults.Where(opt => !restrictedProductIds.Contains(opt.Id));
        }

        if (!string.IsNullOrEmpty(accountNo))
        {
          dbResults = dbResults.Where(product => product.AccountNo.ToUpper().Contains(accountNo.ToUpper()));
        }

        if (!string.IsNullOrEmpty(search))
        {
          // The term is upper-cased once, and each text column is upper-cased in the query, so
          // matching ignores case. RefNo and Id are compared as their decimal text, so the search
          // "12" also matches ids 112 and 1205.
          search = search.ToUpper();
          // Null or empty text columns are tested first, so a missing Name, Remarks, Code or
          // AccountNo never takes part in the match.
          dbResults = dbResults.Where(product =>
              (!string.IsNullOrEmpty(product.Name) && product.Name.ToUpper().Contains(search)) ||
              (product.RefNo.ToString().Contains(search)) ||
              (product.Id.ToString().Contains(search)) ||
              (!string.IsNullOrEmpty(product.Remarks) && product.Remarks.ToUpper().Contains(search)) ||
              (!string.IsNullOrEmpty(product.Code) && product.Code.ToUpper().Contains(search)) ||
              (!string.IsNullOrEmpty(product.AccountNo) && product.AccountNo.ToUpper().Contains(search))
              );
        }

        // Auth filters are applied after every request filter and before the count, so
        // TotalResults and the paging only ever reflect rows the caller may read.
        dbResults = dbResults.ApplyAuthFilters(authResult, yardId);

        resultsMeta.TotalResults = dbResults.Count();

        // Pages are 1-based and the total is counted before Skip/Take, so TotalResults covers
        // every match, not just this page. Example: page 3, pageSize 50 skips 100 rows and takes
        // up to 50. A page of 0 gives a negative Skip, and a page past the end returns an empty
        // Results array with TotalResults still set.
        var pagedResults = dbResults.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
        pagedResults.ForEach(opt => products.Add(new APIModels.Response.ProductView(opt)));
      }
      resultsMeta.RecordsReturned = products.Count();

      return Ok(new SearchResultsView<APIModels.Response.ProductView> { MetaData = resultsMeta, Results = products.ToArray() });
    }

    /// <summary>
    /// Gets a single product by Id.
    /// </summary>
    /// <param name="yardId">The Id of the yard to get the product from.</param>
    /// <param name="productId">The Id of the product to find.</param>
    /// <param name="companyId">Optional companyId used to search the yard for the associated companies products</param>
    /// <returns>An <see cref="APIModels.Response.ProductView"/>.</returns>
    [HttpGet("{productId}")]
    [ProducesResponseType(typeof(APIModels.Response.ProductView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public IActionResult GetProduct(
          [FromRoute] int yardId,
          [FromRoute] int productId,
          [FromQuery] int? companyId)
    {
       var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Read);

      APIModels.Response.ProductView productView = null;
      using (var db = new DBAccess().GetContext(yardId))
      {
        Products item = null;
        // When companyId is given, productId is treated as the company's RefNo, not the record Id.
        if(companyId!=null)
        { 
          try
          {
              // SingleOrDefault throws InvalidOperationException when more than one product shares
              // this RefNo within the company. That case is returned as 400 and points the caller
              // to the record Id instead.
              item = db.Products.Include(product => product.Unit).Where(product => product.RefNo == productId && product.CompanyId == companyId).SingleOrDefault();
          }
          catch (System.InvalidOperationException e)
          {
            return BadRequest(new ErrorResultView("Invalid Input", $"RefNo {productId} is not unique, please use ProductId to proceed", e));
          }
           
        }
        else
        {
            item = db.Products.Include(product => product.Unit).FirstOrDefault(opt => opt.Id == productId);
        }

        
        // The not-found message names either the RefNo and company or the Id, matching the lookup
        // that was used.
        if (item == null)
        {
          if(companyId!=null)
          throw new EntityNotFoundException($"Product RefNo {productId} does not exist for companyId {companyId}");
          else
          throw new EntityNotFoundException($"ProductId {productId} does not exist");
        }

        // The object-level permission check runs only after the record is found. The table-level
        // Authorize call at the top of the method cannot judge the individual row.
        if (!authResult.HasObjectPermission(item, AuthTablePermissions.Read, yardId))
        {
          throw new InsufficientPermissionsException("User does not have read permissions for this entity");
        }

        productView = new APIModels.Response.ProductView(item);
      }

      return Ok(productView);
    }

    /// <summary>
    /// Creates a product.
    /// </summary>
    /// <param name="yardId">The Id of the yard to create this product in.</param>
    /// <param name="productRequest">The <see cref="APIModels.Request.ModifyProductRequest"></see> with the details of the product</param>
    /// <returns>An <see cref="APIModels.Response.ProductView"/>.</returns>
    [HttpPost]
    [ProducesResponseType(typeof(APIModels.Response.ProductView), 201)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public IActionResult PostProduct(
            [FromRoute] int yardId,
            [FromBody] APIModels.Request.ModifyProductRequest productRequest)
    {
      var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.New);

      // Model validation runs after authorization, so a caller without permission is stopped
      // before any request body is checked.
      if (!ModelState.IsValid)
      {
        return BadRequest(new ErrorResultView(ModelState));
      }

      // this must use a write context
      using (var db = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
      {
        // The db context is passed in so CreateFromRequest can resolve related records from the
        // same write context that later saves the item.
        var item = new Products().CreateFromRequest(productRequest, db);

        // Validate runs before Add, so an item that fails validation is never tracked by the
        // context.
        item.Validate(db);
        db.Products.Add(item);
        db.SaveChanges(authResult, yardId);
        // The view is built after SaveChanges, so it includes any values the database generated on
        // insert, such as the Id.
        return StatusCode(201, new APIModels.Response.ProductView(item));
      }

    }

    /// <summary>
    /// Updates a product.
    /// </summary>
    /// <param name="productId">The id of the product to update.</param>
    /// <param name="request"><see cref="APIModels.Request.ModifyProductRequest"></see> with the details.</param>
    /// <returns>An <see cref="APIModels.Response.ProductView"/>.</returns>
    [HttpPut("{productId}")]
    [ProducesResponseType(typeof(APIModels.Response.ProductView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public IActionResult PutProduct(
            [FromRoute] int yardId,
            [FromRoute] int productId,
            [FromBody] APIModels.Request.ModifyProductRequest request)
    {
      var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Write);
      
      APIModels.Response.ProductView productView = null;
      using (var db = new DBAccess().GetContext(yardId))
      {
        // The lookup here is by record Id only. The companyId/RefNo lookup used by GetProduct is
        // not available on this route.
        var item = db.Products.FirstOrDefault(prod => prod.Id == productId);
        if (item == null)
        {
          throw new EntityNotFoundException($"Unable to locate product with id {productId}");
        }

        if (!authResult.HasObjectPermission(item, AuthTablePermissions.Write, yardId))
        {
          throw new InsufficientPermissionsException("User does not have write permissions for this entity");
        }

        // This is a full replace, not a merge. Fields left out of the request take whatever
        // ReplaceAllFields assigns for them.
        item.ReplaceAllFields(request);
        // Validation follows the change and comes before SaveChanges, so a failed validation
        // leaves the database unchanged.
        item.Validate(db);
        db.SaveChanges(authResult, yardId);

        productView = new APIModels.Response.ProductView(item);
      }

      return Ok(productView);
    }

    /// <summary>
    /// Updates a product.
    /// </summary>
    /// <param name="productId">The id of the product to patch.</param>
    /// <param name="patchDoc"><see cref="JsonPatchDocument"></see> with the patch details.</param>
    /// <returns>An <see cref="APIModels.Response.ProductView"/>.</returns>
    [HttpPatch("{productId}")]
    [ProducesResponseType(typeof(APIModels.Response.ProductView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public IActionResult PatchProduct(
            [FromRoute] int yardId,
            [FromRoute] int productId,
            [FromBody] JsonPatchDocument patchDoc)
    {
      var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Write);

      APIModels.Response.ProductView productView = null;
      using (var db = new DBAccess().GetContext(yardId))
      {
        var item = db.Products.FirstOrDefault(prod => prod.Id == productId);
        if (item == null)
        {
          throw new EntityNotFoundException($"Unable to locate product with id {productId}");
        }

        if (!authResult.HasObjectPermission(item, AuthTablePermissions.Write, yardId))
        {
          throw new InsufficientPermissionsException("User does not have write permissions for this entity");
        }

        // The patch is applied directly to the tracked entity and then validated as a whole before
        // saving.
        item.Patch(patchDoc);
        item.Validate(db);
        db.SaveChanges(authResult, yardId);
        productView = new APIModels.Response.ProductView(item);
      }

      return Ok(productView);
    }

    /// <summary>
    /// Deletes a product by Id.
    /// </summary>
    /// <param name="productId">The Id of the product to delete.</param>
    /// <returns>A <see cref="StatusCodeResult"/> resulting in a No Content (204) response.</returns>
    [HttpDelete("{productId}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    public IActionResult DeleteProduct(
            [FromRoute] int yardId,
            [FromRoute] int productId)
    {
      var authResult = _authSvc.Authorize(Request, yardId, typeof(Products), AuthTablePermissions.Delete);

      using (var db = new DBAccess().GetContext(yardId))
      {
        var item = db.Products.FirstOrDefault(prod => prod.Id == productId);
        if (item == null)
        {
          throw new EntityNotFoundException($"Unable to locate product with id {productId}");
        }

        if (!authResult.HasObjectPermission(item, AuthTablePermissions.Delete, yardId))
        {
          throw new InsufficientPermissionsException("User does not have delete permissions for this entity");
        }

        // Delete() changes the entity and SaveChanges persists it. GetProducts filters on
        // RecordDeleted, which suggests these records are kept but marked as deleted.
        item.Delete();
        db.SaveChanges(authResult, yardId);
      }

      return NoContent();
    }

  }
}
