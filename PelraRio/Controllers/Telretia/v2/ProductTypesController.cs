/*
 * Serves read-only lists of product types and single product types for one yard. Each action first
 * authorizes the request against the yard. It then opens that yard's database context through
 * DBAccess and maps each entity to a ProductTypeView. The list action drops soft-deleted rows
 * unless asked for them, and applies the session's authorization filters before counting and
 * paging. The single-item action checks object-level read permission after the lookup.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.Security.Extensions;

namespace PelraRio.Controllers.Telretia.v2;

/// <summary>
/// The yardId segment binds to the yardId route parameter of every action, and that value selects
/// which yard database is opened.
/// </summary>
[Route("/api/telretia/v2/{yardId}/Products/Types")]
[ApiExplorerSettings(GroupName = "General_V2")]
[Produces("application/json")]
[ApiController]
public class ProductTypesController : ControllerBase
{
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;
    
    /// <summary>
    /// Controller for Product Types
    /// </summary>
    /// <param name="ixdeRo"></param>
    public ProductTypesController(iW8SettingsSecurityContext ixdeRo)
    {
        _ixdero = ixdeRo;
        // One authorization helper is built per controller instance from the injected settings
        // context, with null as its second argument, and both actions share it.
        _authSvc = new TelretiaAuthorization(ixdeRo, null);
    }

    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<ProductTypeView>),200)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetProductTypes([FromRoute] int yardId, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        var authResult = _authSvc.Authorize(Request, yardId, true);

        SearchResultsView<ProductTypeView> viewModel = null;

        using (var ctx = new DBAccess(_ixdero).GetContext(yardId))
        {
            // Filters stay composed on the IQueryable, so they run in the database when Count and
            // ToArray execute.
            var dbProductType = ctx.ProductTypes.AsQueryable();

            if (!showDeleted)
                dbProductType = dbProductType.Where(productType => productType.RecordDeleted == false);
            
            // The auth filters are applied before Count, so TotalResults counts only the rows the
            // caller may see, not every row in the table.
            dbProductType = dbProductType.ApplyAuthFilters(authResult, yardId);

            // Count and the page fetch run as two separate queries over the same filtered query.
            // For example, page 3 with pageSize 50 skips 100 rows and takes rows 101 to 150.
            viewModel = new SearchResultsView<ProductTypeView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = dbProductType.Count()
                },
                Results = dbProductType
                    .Skip((page - 1) * pageSize).Take(pageSize)
                    .Select(productType => new ProductTypeView(productType))
                    .ToArray()
            };
        }

        return Ok(viewModel);
    }

    [HttpGet("{productTypeId}")]
    [ProducesResponseType(typeof(ProductTypeView), 200)]
    [ProducesResponseType(typeof(ErrorResultView), 404)]
    [ProducesResponseType(typeof(ErrorResultView), 401)]
    [ProducesResponseType(typeof(ErrorResultView), 403)]
    public IActionResult GetProductTypes([FromRoute] int yardId, [FromRoute] int productTypeId)
    {
        var authResult = _authSvc.Authorize(Request, yardId, true);

        ProductTypeView viewModel = null;
        
        using (var ctx = new DBAccess(_ixdero).GetContext(yardId))
        {
            // This lookup does not filter on RecordDeleted, so a soft-deleted product type is
            // still returned when asked for by id.
            var dbProductType = ctx.ProductTypes.FirstOrDefault(productType => productType.Id == productTypeId);

            if (dbProductType is null)
                throw new EntityNotFoundException($"Unable to locate product type id {productTypeId}");
            
            // The not-found check comes first, so an unknown id raises EntityNotFoundException
            // whatever the session's rights are.
            if(!authResult.HasObjectPermission(dbProductType, AuthTablePermissions.Read, yardId))
                throw new InsufficientPermissionsException("Session does not have access to the requested entity");

            viewModel = new ProductTypeView(dbProductType);
        }

        return Ok(viewModel);
    }
}
