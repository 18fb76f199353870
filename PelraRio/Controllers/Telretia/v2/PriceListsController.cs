using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;



namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/{yardId}/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class PriceListsController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        public PriceListsController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero);
        }

        /// <summary>
        /// Get a list of PriceLists matching the provided parameters for the given yardId
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="refNo">Filter by the related refNo</param>
        /// <param name="companyId"> Filter by the for the given companyId</param>
        /// <param name="name">Filter by PriceList Name</param>
        /// <param name="showDeleted">Filter by whether to show ajusted records or not. Default set to false.</param>
        /// <param name="search">Filter by search criteria containing given text</param>
        /// <param name="page">1</param>
        /// <param name="pageSize">50</param>
        /// <returns>A list of PriceList records</returns>
        /// <response code="200">Returns a list of PriceList Records</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<PriceListView>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> GetPriceLists([FromRoute] int yardId,
                            [FromQuery] int? refNo,
                            [FromQuery] int? companyId,
                            [FromQuery] string name,
                            [FromQuery] bool? showDeleted = false,
                            [FromQuery] string? search = null,
                            [FromQuery] int? page = 1,
                            [FromQuery] int? pageSize = 50)
        {
            var authCtx = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Read);

            var priceListView = new SearchResultsView<PriceListView>()
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page!.Value,
                    PageSize = pageSize!.Value
                }
            };

            using (var db = new DBAccess().GetContext(yardId))
            {
                if (db == null)
                {
                    return StatusCode(500, new ErrorResultView("Unable to load context", "Unable to create connection to database"));
                }

                IQueryable<PriceLists>? query = db.PriceLists.Include(opt => opt.PriceListDetails)
                                                                .ThenInclude(details => details.Product)
                                                                .Include(opt => opt.PriceListDetails)
                                                                .ThenInclude(details => details.Department)
                                                                .Include(opt => opt.PriceListDetails)
                                                                .ThenInclude(details => details.ProductGroup);


                if (companyId.HasValue)
                {
                    query = query.Where(opt => opt.CompanyId == companyId);
                }

                if (refNo.HasValue)
                {
                    query = query.Where(opt => opt.RefNo == refNo);
                }

                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(opt => opt.Name.ToUpper().Contains(name.ToUpper()));
                }

                if (showDeleted.HasValue && !showDeleted.Value)
                {
                    query = query.Where(opt => opt.RecordDeleted == false);
                }

                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToUpper();

                    query = query.Where(priceList =>
                        priceList.Name.ToUpper().Contains(search) ||
                        priceList.RefNo.ToString().Contains(search) ||
                        priceList.Remarks != null && priceList.Remarks!.ToUpper().Contains(search));
                }

                //Apply Authorization filters
                query = query.ApplyAuthFilters(authCtx, yardId);

                priceListView.MetaData.TotalResults = query.Count();
                var results = query.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
                priceListView.MetaData.RecordsReturned = results.Count();

                var priceListViews = new List<PriceListView>();
                results.ForEach(pl => priceListViews.Add(new PriceListView(pl)));
                priceListView.Results = priceListViews.ToArray();
            }

            return Ok(priceListView);
        }

        /// <summary>
        /// Retrieve a single PriceList record given by the unique Id
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="priceListId">Unique identifier for the PriceList</param>
        /// <returns>A PriceList record</returns>
        /// <response code="200">Returns a single PriceList record</response>
        /// <response code="404">PriceList was not found for the given Id</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpGet("{priceListId}", Name = "GetPriceListById")]
        [ProducesResponseType(typeof(PriceListView), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> GetPriceListById([FromRoute] int yardId,
                                                            [FromRoute] int priceListId)
        {
            var authCtx = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Read);

            PriceListView outData;
            using (var db = new DBAccess().GetContext(yardId))
            {
                var entity = db.PriceLists.Include(opt => opt.PriceListDetails)
                                            .ThenInclude(opt => opt.Product)
                                            .Include(opt => opt.PriceListDetails)
                                            .ThenInclude(opt => opt.Department)
                                            .Where(opt => opt.Id == priceListId).FirstOrDefault();

                if (entity == null)
                {
                    throw new EntityNotFoundException($"Unable to locate Pricelist by Id {priceListId}");
                }

                if (!authCtx.HasObjectPermission(entity, AuthTablePermissions.Read, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have read permissions for this entity");
                }

                outData = new PriceListView(entity);
            }

            return Ok(outData);

        }

        /// <summary>
        /// Create a new PriceList record
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="priceListRequest">Object containing all of the information required to create a new PriceListrecord</param>
        /// <returns>A PriceList Record</returns>
        /// <response code="201">Returns a single PriceList Record</response>
        /// <response code="400">Unable to complete request due to invalid request body</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpPost]
        [ProducesResponseType(typeof(PriceListView), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> PostPriceList([FromRoute] int yardId,
                                                        [FromBody] ModifyPriceListRequest priceListRequest)
        {
            //Perform user authorization

            var authCtx  = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Write);

            //Validate Request Body and model state
            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            PriceListView outViewModel = null;
            using (var db = ContextBuilder.CreateW8Context(yardId, _ixdero))
            {
                var manager = new PriceListManager(db);
                try
                {
                    manager.New(priceListRequest);
                }
                catch (Exception ex)
                {
                    return BadRequest(new ErrorResultView("Unable to create entity", "Exception thrown while processing request model into db model", ex));
                }
                manager.Save(authCtx, yardId);
                outViewModel = new PriceListView(manager.PriceList!);
            }
            

            return StatusCode(StatusCodes.Status201Created, outViewModel);
        }

        /// <summary>
        /// Run a complete update of all fields of the given PriceList record with the provided  data model. 
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="priceListId">Unique Identifier for the PriceList to update</param>
        /// <param name="priceListRequest">Object containing all of the properties to update</param>
        /// <returns>The updated PriceList Record</returns>
        /// <response code="200">Returns an updated PriceList model</response>
        /// <response code="400">Unable to complete request due to validation errors in the request body</response>
        /// <response code="404">The PriceList record with the given Id could not be found</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpPut("{priceListId}")]
        [ProducesResponseType(typeof(PriceListView), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> PutPriceList([FromRoute] int yardId,
                                                        [FromRoute] int priceListId,
                                                        [FromBody] ModifyPriceListRequest priceListRequest)
        {
            var authCtx = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);
            
            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            PriceListView outViewModel = null;

            using (var db = new DBAccess().GetContext(yardId))
            {
                var manager = new PriceListManager(db, priceListId);
                if (manager.PriceList == null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceList by id {priceListId}");
                }

                if (!authCtx.HasObjectPermission(manager.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have update permissions for this entity");
                }

                try
                {                    
                    manager.PutEntity(priceListRequest);
                }
                catch (Exception ex)
                {
                    return StatusCode(StatusCodes.Status400BadRequest, new ErrorResultView("Unable to update entity", "Exception thrown while attempting to copy fields to db model", ex));
                }
                manager.Save(authCtx, yardId);
                outViewModel = new PriceListView(manager.PriceList!);
            }
            
            return Ok(outViewModel);
        }

        /// <summary>
        /// Run a partial update of specific fields on the given PriceList record with the provided data model.
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="priceListId">Unique Identifier for the PriceList to update</param>
        /// <param name="patchDoc">Object containing all of the sections to update</param>
        /// <returns>The updated PriceList Record</returns>
        /// <response code="200">Returns an updated PriceList model</response>
        /// <response code="400">Unable to complete request due to validation errors in the request body</response>
        /// <response code="404">The PriceList record with the given Id could not be found</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpPatch("{priceListId}")]
        [ProducesResponseType(typeof(PriceListView), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> PatchPriceList([FromRoute] int yardId,
                                                        [FromRoute] int priceListId,
                                                        [FromBody] JsonPatchDocument patchDoc)
        {
            var authCtx = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Update);

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }
            PriceListView outViewModel = null;

            using (var db = new DBAccess().GetContext(yardId))
            {

                var manager = new PriceListManager(db, priceListId);

                if (manager.PriceList == null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}");
                }

                if (!authCtx.HasObjectPermission(manager.PriceList, AuthTablePermissions.Update, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have update permissions for this entity");
                }

                var success = false;

                try
                {
                    success = manager.PatchEntity(patchDoc);
                }
                catch (Exception ex)
                {
                    return BadRequest(new ErrorResultView("Unable to update entity", "Exception thrown while attempting to apply patch document", ex));
                }

                if (!success)
                {
                    return BadRequest(new ErrorResultView("Invalid Input", manager.LastError!));
                }

                manager.Save(authCtx, yardId);
                outViewModel = new PriceListView(manager.PriceList!);
            }

            return Ok(outViewModel);
        }

        /// <summary>
        /// Mark a PriceList record as deleted. This sets the RecordDeleted flag to true.
        /// This means that it will still exist in the database but will show up differently for clients.
        /// </summary>
        /// <param name="yardId">The id of the yard from which to fetch the resource</param>
        /// <param name="priceListId">Unique Identifier for the PriceList to update</param>
        /// <returns>Nothing</returns>
        /// <response code="204">No Content to Return</response>
        /// <response code="404">The PriceList record with the given Id could not be found</response>
        /// <response code="401">Authentication credentials not provided</response>
        /// <response code="403">User does not have permissions to access the given resource</response>
        [HttpDelete("{priceListId}")]
        [ProducesResponseType(typeof(PriceListView), StatusCodes.Status204NoContent)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> DeletePriceList([FromRoute] int yardId,
                                                        [FromRoute] int priceListId)
        {

            var authCtx = _authSvc.Authorize(Request, yardId, typeof(PriceLists), AuthTablePermissions.Delete);

            using (var db = new DBAccess().GetContext(yardId))
            {

                var manager = new PriceListManager(db, priceListId);

                if (manager.PriceList == null)
                {
                    throw new EntityNotFoundException($"Unable to locate PriceListId {priceListId}");
                }

                if (!authCtx.HasObjectPermission(manager.PriceList, AuthTablePermissions.Delete, yardId))
                {
                    throw new InsufficientPermissionsException("User does not have delete permissions for this entity");
                }

                manager.DeleteEntity();
                manager.Save(authCtx, yardId);
            }

            return Ok();
        }
    }
}
