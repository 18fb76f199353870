/*
 * Serves a read-only list of cards for one yard. The caller is first authorized to read the Cards
 * table. A context for that yard's database is then opened, and an optional department filter
 * followed by the authorization filters is composed onto the query. The matching rows are returned
 * as CardView objects. The authorization result has to be obtained first because the later
 * filtering depends on it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Authorization;
using static Microsoft.AspNetCore.Http.StatusCodes;
using PelraRio.Security.Extensions;
using PelraRio.SQL;

namespace PelraRio.Controllers.Telretia
{
    [Produces("application/json")]
    [FormatFilter]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Route("api/telretia/v1/cards/")]
    public class TelretiaCardsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaCardsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// GetCards
        /// </summary>
        /// <param name="yardid" example="1234">
        /// Duplicate-Safe ID for Yard
        /// </param>
        [HttpGet("{yardid}", Name = nameof(GetCards))]
        [ProducesResponseType(typeof(List<CardView>), Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), Status403Forbidden)]
        public async Task<IActionResult> GetCards([FromRoute] int yardid, [FromQuery] int? departmentId = null)
        {
            var apiSecurity = _authSvc.Authorize(Request, yardid, typeof(Cards), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardid);
            IQueryable<Cards> query = ctx.Cards;
            // With no departmentId every card in the yard is a candidate; with departmentId=7 only
            // cards whose DepartmentId equals 7 remain before the authorization filters are added.
            if (departmentId.HasValue)
            {
                query = query.Where(opt => opt.DepartmentId == departmentId);
            }
            var filteredQuery =  query.ApplyAuthFilters(apiSecurity, yardid);


            // The list is read here, while the context is still open, because the using
            // declaration disposes the context when the method returns.
            var cards = await filteredQuery.Select(card => new CardView(card)).ToListAsync();
            
            return Ok(cards);
        }
    }
}
