/*
 * Serves a yard's product groups over HTTP as a paged list or as a single group by id. Each action
 * first authorizes the request for the yard, then opens that yard's database context through
 * DBAccess. It limits or checks the rows using the authorization result and maps each entity to a
 * ProductGroupView. Both actions share the one TelretiaAuthorization built in the constructor.
 */
using PelraRio.APIModels.Response;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.Mvc;
using System.Net.Mime;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The yardId route segment binds to the yardId parameter of both actions and picks the
    /// database each one opens.
    /// </summary>
    [Route("/api/telretia/v2/{yardId}/Products/Groups")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces(MediaTypeNames.Application.Json)]
    [ApiController]
    public class ProductGroupsController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;
        /// <summary>
        /// The injected context serves both the authorization service and DBAccess, which opens the
        /// per-yard database.
        /// </summary>
        public ProductGroupsController(iW8SettingsSecurityContext ixdeRo)
        {
            _ixdero = ixdeRo;
            _authSvc = new TelretiaAuthorization(ixdeRo, null);
        }

        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<ProductGroupView>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status403Forbidden)]
        public IActionResult GetProductGroups(int yardId, bool showDeleted = false, int page = 1, int pageSize  = 50)
        {
            // Authorization runs before any database work, and its result is used later to filter
            // the query.
            var authResult = _authSvc.Authorize(Request, yardId, true);
            SearchResultsView<ProductGroupView>? results = null;
            using (var db = new DBAccess(_ixdero).GetContext(yardId))
            {
                IQueryable<ProductGroups> productGroups = db.ProductGroups;

                // Rows flagged RecordDeleted are dropped unless the caller asks for them with
                // showDeleted.
                if (!showDeleted)
                {
                    productGroups = productGroups.Where(productGroup => productGroup.RecordDeleted == false);
                }

                // The authorization filters are applied before Count, so TotalResults counts only
                // the rows this session may see.
                productGroups = productGroups.ApplyAuthFilters(authResult, yardId);

                // Paging skips (page - 1) * pageSize rows. For example, page 3 with pageSize 50
                // skips 100 rows and returns rows 101 to 150.
                results = new SearchResultsView<ProductGroupView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = productGroups.Count()
                    },
                    Results = productGroups
                        .Skip((page - 1) * pageSize)
                        .Take(pageSize)
                        .Select(productType => new ProductGroupView(productType))
                        .ToArray()
                };
            }
            return Ok(results);
        }

        [HttpGet("{productGroupId}")]
        [ProducesResponseType(typeof(ProductGroupView), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status403Forbidden)]
        public IActionResult GetProductTypes(int yardId, int productGroupId)
        {
            var authResult = _authSvc.Authorize(Request, yardId, true);
            ProductGroupView? productGroupView = null;
            using (var db = new DBAccess(_ixdero).GetContext(yardId))
            {
                // This lookup ignores RecordDeleted, so a soft-deleted group can still be returned
                // by id.
                var productGroup = db.ProductGroups.FirstOrDefault(productGroup => productGroup.Id == productGroupId);

                if (productGroup is null)
                {
                    throw new EntityNotFoundException($"Unable to locate product group id {productGroupId}");
                }

                // Permission is checked on the fetched row, so an unknown id raises not-found
                // before any permission check.
                if (!authResult.HasObjectPermission(productGroup, AuthTablePermissions.Read, yardId))
                {
                    throw new InsufficientPermissionsException("Session does not have access to the requested entity");
                }
                // The view is built inside the using block, while the context is still open.
                productGroupView = new ProductGroupView(productGroup);
            }
            return Ok(productGroupView);
        }

    }
}
