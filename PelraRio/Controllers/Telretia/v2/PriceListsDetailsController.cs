/*
 * Serves REST endpoints that list, read, add, replace, patch and delete the detail rows of one
 * price list in a yard's weighing-system database. Each action first authorizes the caller for the
 * yard against the PriceLists table, then opens a per-yard context and checks object-level
 * permission on the parent price list before touching any details. Reads query PriceListDetails
 * directly, while writes go through a PriceListManager built for the list, followed by Save and a
 * PriceListView of the whole list. Most failures are thrown as exceptions, and a few are returned
 * as result objects.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The yardId and priceListId route values are bound on every action, so each detail operation
    /// is scoped to one yard's database and one parent list.
    /// </summary>
    [Route("api/scaleit/v2/{yardId}/Pricelists/{priceListId}/Details")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class PriceListsDetailsController : ControllerBase
    {
        /// <summary>
        /// In this class the settings/security context is used only to build the authorization
        /// service.
        /// </summary>
        private readonly iW8SettingsSecurityContext _ixdero;
        /// <summary>
        /// Created once per controller instance; every action calls Authorize on it before opening
        /// the yard database.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        #region constructor
        public PriceListsDetailsController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            // The authorization service shares the injected context, with null passed as its
            // second argument.
            _authSvc = new TelretiaAuthorization(ixdero, null);
        }
        #endregion constructor

        #region endpoints
        /// <summary>
        /// Method to allow retrieval of all details attached to a pricelist
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId">Pricelist Id to return details for</param>
        /// <param name="showDeleted">Whether to include details marked for deletion or not (default false)</param>
        /// <param name="page">Which page to return of the full results (default 1)</param>
        /// <param name="pageSize">How many records to return per page (default 50)</param>
        /// <param name="productId">Optional parameter - Only return details for the selected product</param>
        /// <param name="productRefNo">Optional parameter - Only return details for products matching the given ref no</param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<PriceListDetailView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> GetListDetails(
            [FromRoute] int yardId, [FromRoute] int priceListId,
            [FromQuery] bool? showDeleted = false, [FromQuery] int? page = 1, [FromQuery] int? pageSize = 50,
            [FromQuery] int? productId = null, [FromQuery] int? productRefNo = null)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Read);

            // Declared outside the using block so the results can still be returned after the yard
            // context is disposed.
            SearchResultsView<PriceListDetailView> results = null;
            // Each request opens its own context for the yard, and it is disposed at the end of
            // the block. For that reason the query is materialized with ToArrayAsync before the
            // block ends.
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // Checking existence first makes an unknown priceListId produce not-found rather
                // than reaching the permission check with no entity.
                if (!ctx.PriceLists.Any(opt => opt.Id == priceListId))
                {
                    throw new EntityNotFoundException($"PriceListId {priceListId} does not exist");
                }

                // The Authorize call above is a table-level check, and this one checks permission
                // on this particular list.
                PriceLists priceList = ctx.PriceLists.FirstOrDefault(opt => opt.Id == priceListId);
                if (!authResult.HasObjectPermission(priceList, AuthTablePermissions.Read, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have read permissions to this entity");
                }

                // The query stays deferred; the filters below compose on it until Count and
                // ToArrayAsync run it. The Includes load the related product, product group and
                // department along with each detail.
                IQueryable<PriceListDetails> details = ctx.PriceListDetails
                    .Include(opt => opt.Product)
                    .Include(opt => opt.ProductGroup)
                    .Include(opt => opt.Department).Where(opt => opt.PriceListId == priceListId);
                // A null showDeleted is treated like false, so deleted rows are excluded unless
                // the caller explicitly passes true.
                if (!showDeleted.HasValue || !showDeleted.Value)
                {
                    details = details.Where(opt => opt.RecordDeleted == false);
                }
                // The productId and productRefNo filters can both apply, in which case a detail
                // must match both.
                if (productId.HasValue)
                {
                    details = details.Where(opt => opt.ProductId == productId.Value);
                }
                if (productRefNo.HasValue)
                {
                    // The reference number is resolved to product ids first, in a separate query
                    // run immediately by ToList. Several products can share a RefNo, and an
                    // unmatched RefNo gives an empty list, so no details are returned. Details
                    // with no ProductId never match.
                    List<int> productIds = ctx.Products.Where(opt => opt.RefNo == productRefNo).Select(opt => opt.Id).ToList();
                    details = details.Where(opt => opt.ProductId.HasValue && productIds.Contains(opt.ProductId.Value));
                }

                //build the results container
                results = new SearchResultsView<PriceListDetailView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page.Value,
                        PageSize = pageSize.Value,
                        TotalResults = details.Count()
                    }
                };

                //convert into a view model before returning to the client
                results.Results = await details.OrderBy(opt => opt.Id).Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).Select(detail => new PriceListDetailView(detail)).ToArrayAsync();
                // RecordsReturned can be less than PageSize. For example, 120 matching rows with
                // pageSize 50 and page 3 skip 100 rows (ordered by Id) and return 20, while
                // TotalResults stays 120 because it was counted before Skip and Take.
                results.MetaData.RecordsReturned = results.Results.Length;
            }

            // The results are already materialized, so returning them after the context is
            // disposed is fine.
            return Ok(results);
        }

        /// <summary>
        /// Retrieves a specific details row for a pricelist
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId">Pricelist Id to return details for</param>
        /// <param name="detailsId">Id of the details row to return</param>
        /// <returns></returns>
        [HttpGet("{detailsId}", Name = "GetPriceListDetailById")]
        [ProducesResponseType(typeof(PriceListDetailView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> GetDetail([FromRoute] int yardId, [FromRoute] int priceListId, [FromRoute] int detailsId)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Read);

            // Held outside the using block so it can be returned after the context closes.
            PriceListDetailView view = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // Unlike GetListDetails there is no separate existence check here, so an unknown
                // priceListId reaches the permission check with a null list.
                PriceLists priceList = ctx.PriceLists.FirstOrDefault(opt => opt.Id == priceListId);
                if (!authResult.HasObjectPermission(priceList, AuthTablePermissions.Read, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have read permissions to this entity");
                }

                // Matching on both PriceListId and Id stops a detail that belongs to another list
                // from being read through this list's route. RecordDeleted is not filtered, so a
                // deleted detail can still be fetched by id.
                PriceListDetails detail = ctx.PriceListDetails
                    .Include(opt => opt.Product)
                    .Include(opt => opt.ProductGroup)
                    .Include(opt => opt.Department)
                    .FirstOrDefault(opt => opt.PriceListId == priceListId && opt.Id == detailsId);
                // A missing detail becomes a not-found exception, which the error handling turns
                // into the 404 error view.
                if (detail is null)
                {
                    throw new EntityNotFoundException($"PriceListDetail {detailsId} for pricelist id {priceListId} does not exist", null);
                }
                // The view is built inside the using block while the included navigation data is
                // still loaded.
                view = new PriceListDetailView(detail);
            }
            return Ok(view);
        }
        
        /// <summary>
        /// Adds a new entry to the pricelist details
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId"></param>
        /// <param name="details">Details to add</param>
        /// <returns></returns>
        [HttpPost]
        [ProducesResponseType(typeof(PriceListView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> PostDetail([FromRoute] int yardId, [FromRoute] int priceListId, [FromBody] ModifyPriceListDetailsRequest details)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);

            // Declared outside the block so the saved list can be returned after the context is
            // disposed.
            PriceListView view = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // The manager loads the price list through this context when it is constructed.
                // PriceList is null when no list has that id, and that case is checked next.
                PriceListManager pListMgr = new PriceListManager(ctx, priceListId);
                if (pListMgr.PriceList is null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}");
                }
                // Writes require Update permission on this specific list, beyond the table-level
                // Update check made by Authorize.
                if (!authResult.HasObjectPermission(pListMgr.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have write permissions to this entity");
                }

                // Any exception raised while copying the request into the db model becomes a 400,
                // with the exception attached to the error view. Save is not reached on that path.
                try
                {
                    pListMgr.AddDetail(details);
                }
                catch (Exception ex)
                {
                    return BadRequest(new ErrorResultView("Unable to update entity", "Exception thrown while attempting to copy values from request to db model", ex));
                }

                // Changes made through the manager are persisted only by this call; both arguments
                // are passed as null.
                pListMgr.Save(null, null);
                // The response describes the whole price list after the add, not only the new
                // detail.
                view = new PriceListView(pListMgr.PriceList);
            }
            // A 201 is sent through StatusCode, so no location header pointing at the new detail
            // is set.
            return StatusCode(201, view);
        }

        /// <summary>
        /// Updates an existing pricelist details
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId">Pricelist Id that details are in</param>
        /// <param name="detailsId">Id of details to update</param>
        /// <param name="details">Details to update</param>
        /// <returns></returns>
        [HttpPut("{detailsId}")]
        [ProducesResponseType(typeof(PriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> PutDetail([FromRoute] int yardId, [FromRoute] int priceListId, [FromRoute] int detailsId, 
            [FromBody] ModifyPriceListDetailsRequest details)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);

            // Kept outside the using block so it outlives the context.
            PriceListView view = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                // Loaded the same way as in PostDetail; a null PriceList means the list id is
                // unknown.
                PriceListManager pListMgr = new PriceListManager(ctx, priceListId);
                if (pListMgr.PriceList is null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}");
                }
                // The write permission check is made on the loaded list, after the existence
                // check.
                if (!authResult.HasObjectPermission(pListMgr.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have write permissions to this entity");
                }

                try
                {
                    // Only KeyNotFoundException, raised when the detail cannot be found for this
                    // list, is mapped to a 404 here. Other exceptions propagate, unlike in
                    // PostDetail, where every exception becomes a 400.
                    pListMgr.PutDetail(detailsId, details);
                }
                catch (KeyNotFoundException)
                {
                    return NotFound(new ErrorResultView("Unable to locate entity", $"Unable to locate Details Id {detailsId} for PriceListId {priceListId}", null));
                }

                // Save runs only after PutDetail succeeds, since the not-found path returns before
                // reaching it.
                pListMgr.Save(null, null);
                // The updated list is read back from the manager after saving, so the response
                // reflects the replaced detail.
                view = new PriceListView(pListMgr.PriceList);
            }
            return Ok(view);
        }

        /// <summary>
        /// Allows partial update to existing pricelist details
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId">Pricelist Id that details are in</param>
        /// <param name="detailsId">Id of details to update</param>
        /// <param name="patchDoc">Patch document containing values to update for this details</param>
        /// <returns></returns>
        [HttpPatch("{detailsId}")]
        [ProducesResponseType(typeof(PriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> PatchDetail([FromRoute] int yardId, [FromRoute] int priceListId, [FromRoute] int detailsId,
            [FromBody] JsonPatchDocument patchDoc)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);

            // Held outside the using block so it can be returned after disposal.
            PriceListView view = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                PriceListManager pListMgr = new PriceListManager(ctx, priceListId);
                if (pListMgr.PriceList is null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}");
                }
                if (!authResult.HasObjectPermission(pListMgr.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have write permissions to this entity");
                }

                // The non-generic patch document is passed straight to the manager with no try
                // block. Any exception from applying it propagates to the error handling, and Save
                // is not reached.
                pListMgr.PatchDetail(detailsId, patchDoc);
                pListMgr.Save(null, null);
                // The response is the full list view after the patch has been saved.
                view = new PriceListView(pListMgr.PriceList);
            }
            return Ok(view);
        }

        /// <summary>
        /// Deletes an existing pricelist detail.
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="priceListId">The pricelist ID to remove the detail from</param>
        /// <param name="detailsId">The details ID to remove</param>
        /// <returns></returns>
        [HttpDelete("{detailsId}")]
        [ProducesResponseType(typeof(PriceListView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public async Task<IActionResult> DeleteDetail([FromRoute] int yardId, [FromRoute] int priceListId, [FromRoute] int detailsId)
        {
            //first verify that what is being accessed is accessible
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);

            // Declared outside the block for the same reason as in the other write actions.
            PriceListView view = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardId))
            {
                PriceListManager pListMgr = new PriceListManager(ctx, priceListId);
                if (pListMgr.PriceList is null)
                {
                    // Same not-found rule as the other write actions; the list must exist before
                    // its permissions are checked.
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}", null);
                }
                if (!authResult.HasObjectPermission(pListMgr.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have write permissions to this entity");
                }

                // Any exception from the manager, such as an unknown detailsId, propagates and
                // skips Save.
                pListMgr.DeleteDetail(detailsId);
                pListMgr.Save(null, null);
                // The returned view is the list as held by the manager after the delete has been
                // saved.
                view = new PriceListView(pListMgr.PriceList);
            }
            return Ok(view);
        }
        #endregion endpoints
    }
}
