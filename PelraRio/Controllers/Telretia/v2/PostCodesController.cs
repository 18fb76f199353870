/*
 * Serves read-only postcode lookups for a yard over HTTP. Each action first authorizes the request
 * against the route's yard id, then opens that yard's weighing-system database context and queries
 * postcodes with their region loaded. Each matching row is wrapped in a view object. The listing
 * action drops records flagged deleted, optionally narrows them by a search term and returns one
 * page with a total count. The single-item action throws when no row has the given id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The yard id in the route selects both the authorization check and which yard database is
    /// opened.
    /// </summary>
    [Route("api/telretia/v2/{yardId}/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    public class PostCodesController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaAuthorization _authSvc;

        public PostCodesController(iW8SettingsSecurityContext ixdero)
        {
            _authSvc = new(ixdero);
            _iw8Ctx = ixdero;
        }

        /// <summary>
        /// Fetches all Postcodes in the telretia client
        /// </summary>
        /// <param name="yardId">Client YardId</param>
        /// <param name="search">Search criteria</param>
        /// <param name="page">Page number to return</param>
        /// <param name="pageSize">Number of postcodes to display per page</param>
        /// <returns>A list of Postcodes</returns>
        /// <response code="200">Returns the postcodes</response>
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(SearchResultsView<PostCodeView>))]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetPostCodesAsync([FromRoute] int yardId, [FromQuery] string search, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // Authorization runs before any database context is created for the yard.
            await _authSvc.AuthorizeAsync(Request, yardId);

            SearchResultsView<PostCodeView> response = null;
            // The context is disposed at the end of this block, so the query must be materialized
            // inside it; the ToArray call below does that before Ok is reached.
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId))
            {
                // Ordering by Id gives Skip and Take a stable sequence, so pages do not overlap or
                // drop rows between requests.
                IQueryable<PostCodes> query = w8Ctx.PostCodes.Include(postCode => postCode.Region)
                    .Where(postCode => postCode.RecordDeleted != true)
                    .OrderBy(postCode => postCode.Id);

                if (!string.IsNullOrEmpty(search))
                {
                    // Both sides are upper-cased so matching ignores case. For example, " ab "
                    // becomes "AB" and matches postcode "AB12" by prefix, but not "XAB1", while
                    // post office and region names match anywhere in the text.
                    search = search.Trim().ToUpper();
                    // The region checks skip postcodes that have no region or an empty region
                    // name.
                    query = query.Where(postCode => postCode.PostCode.ToUpper().StartsWith(search) ||
                                            postCode.PostOffice.ToUpper().Contains(search) ||
                                            postCode.Region != null &&
                                            !string.IsNullOrEmpty(postCode.Region.Name) &&
                                            postCode.Region.Name.ToUpper().Contains(search));
                }

                // TotalResults counts every filtered row before paging. For example, page 3 with
                // pageSize 50 skips 100 rows and takes up to 50.
                response = new()
                {
                    MetaData = new()
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = query.Count()
                    },
                    Results = query.Skip((page - 1)*pageSize)
                        .Take(pageSize).Select(postCode => new PostCodeView(postCode)).ToArray()
                };
            }
            return Ok(response);
        }

        /// <summary>
        /// Fetches a specific Postcode
        /// </summary>
        /// <param name="yardId">Client YardId</param>
        /// <param name="postCodeId">Id of the postcode</param>
        /// <returns>A single postcode</returns>
        /// <response code="200">Returns the postcode</response>
        [HttpGet("{postCodeId}")]
        [ProducesResponseType(200, Type = typeof(PostCodeView))]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetPostCodeByIdAsync([FromRoute] int yardId, [FromRoute] int postCodeId)
        {
            await _authSvc.AuthorizeAsync(Request, yardId);

            PostCodeView response = null;
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId))
            {
                var dbPostCode = await w8Ctx.PostCodes.Include(postcode => postcode.Region)
                    .Where(postcode => postcode.Id == postCodeId)
                    .FirstOrDefaultAsync();

                // A missing id is raised as EntityNotFoundException instead of returning an empty
                // response.
                if (dbPostCode == null)
                    throw new EntityNotFoundException($"Postcode by id {postCodeId} does not exist");

                response = new(dbPostCode);
            }
            return Ok(response);
        }
    }
}
