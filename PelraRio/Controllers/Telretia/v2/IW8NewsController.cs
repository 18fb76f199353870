/*
 * Serves a read-only GET endpoint that returns one page of news records, newest first, optionally
 * filtered by a case-insensitive text match on title or body. The query is built step by step as
 * filter, then sort, then count, then page, so the total reflects every match while only one page
 * is loaded.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Authorization;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/scaleit/v2/[controller]")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2", IgnoreApi = true)]
    public class IW8NewsController : Controller
    {
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        public IW8NewsController(iW8SettingsSecurityContext ctx)
        {
            _ixdero = ctx;
            // The authorization helper works against the same database context as the controller's
            // own queries.
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<NewsView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetIW8News(
            [FromQuery] int? page = 1,
            [FromQuery] int? pageSize = 15,
            [FromQuery] string? search = null)
        {
            // Authorize user
            var result = _authSvc.Authorize(Request, null, true);

            // Search item
            IQueryable<IW8News> query = _ixdero.IW8News.AsNoTracking();

            // A null or empty search skips filtering, so every news record is counted and paged.
            if (!string.IsNullOrEmpty(search))
            {
                // Both sides are uppercased so the match ignores case; for example "rain" matches
                // a title "Rainfall Warning".
                search = search.ToUpper();
                query = query.Where(news => news.Title.ToUpper().Contains(search) || news.Body.ToUpper().Contains(search));
            }

            // Default sort by date created
            query = query.OrderByDescending(opt => opt.RecordCreated);

            // Create object to return
            int totalResults = query.Count();

            // The paging uses a one-based page number: page 3 with pageSize 15 skips 30 records
            // and takes up to 15, giving records 31 to 45 of the sorted results.
            SearchResultsView<NewsView> view = new()
            {
                MetaData = new ResultsMetaView()
                {
                    TotalResults = totalResults,
                    PageNumber = page.Value,
                    PageSize = pageSize.Value
                },
                Results = query
                    .Skip((page.Value - 1) * (pageSize.Value))
                    .Take(pageSize.Value)
                    .Select(t => new NewsView(t))
                    .ToArray()
            };

            // This can be below PageSize on the last page; with 40 matches, page 3 of size 15
            // returns 10.
            view.MetaData.RecordsReturned = view.Results.Length;

            // Don't audit log search responses - they are not tampering prone and too much space
            return Ok(view);
        }
    }
}
