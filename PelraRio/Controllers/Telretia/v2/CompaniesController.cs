/*
 * Serves a paged, searchable list of one yard's companies over HTTP GET. The constructor keeps the
 * settings context and builds an authorization helper from it. Each request authorizes against the
 * yard, opens that yard's database context, filters companies by deletion flag and search text,
 * then returns the filtered total with one page of CompanyView items.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers.Telretia.v2;

[Route("/api/scaleit/v2/{yardId}/Companies")]
[ApiController]
[Produces("application/json")]
[ApiExplorerSettings(GroupName = "General_V2")]
public class CompaniesController : ControllerBase
{
    private readonly iW8SettingsSecurityContext _iw8Ctx;
    private readonly TelretiaAuthorization _authSvc;

    public CompaniesController(iW8SettingsSecurityContext ctx)
    {
        _iw8Ctx = ctx;
        _authSvc = new TelretiaAuthorization(ctx);
    }

    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<CompanyView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public IActionResult GetCompanies([FromRoute]int yardId, [FromQuery]string search, [FromQuery]bool showDeleted = false, 
        [FromQuery]int page = 1, [FromQuery]int pageSize = 50)
    {
        var authRes = _authSvc.Authorize(Request, yardId);

        var results = new SearchResultsView<CompanyView>();

        // The context is disposed when this block ends, so Count and ToArray must run inside it.
        using (var w8Ctx = new DBAccess(_iw8Ctx).GetContext(yardId))
        {
            var companies = w8Ctx.Companies.AsQueryable();
            if (!showDeleted)
                companies = companies.Where(company => company.RecordDeleted == false);

            if (!string.IsNullOrEmpty(search))
            {
                // Uppercasing both sides makes the name match case-insensitive; RefNo is matched
                // as text, so searching 12 also finds 312.
                search = search.ToUpper();
                companies = companies.Where(company => company.RefNo.ToString().Contains(search) || company.Name.ToUpper().Contains(search));
            }

            // TotalResults counts every filtered row before paging; with page 3 and pageSize 50,
            // the query skips 100 rows and takes up to 50.
            results = new SearchResultsView<CompanyView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = companies.Count()
                },
                Results = companies.Skip(((page - 1) * pageSize)).Take(pageSize).Select(company => new CompanyView(company)).ToArray()
            };
        }

        return Ok(results);
    }
}
