/*
 * Returns a yard's card entities, optionally limited to one department. Model validation runs
 * first, then the request is authorized for reading Cards through the injected iW8Bundle. The same
 * bundle opens the yard's weighing-system context. ApplyAuthFilters narrows the query with the
 * authority, and the Cards entities themselves, not view models, are sent back.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Extensions;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("/api/telretia/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2", IgnoreApi = true)]
    [Produces("application/json")]
    public class CardsController : ControllerBase
    {        
        private readonly iW8Bundle _ixdero;

        public CardsController(iW8Bundle ixdero)
        {
            _ixdero = ixdero;
        }

        /// <summary>
        /// This method is used to get the Cards with a department ID filter optional.
        /// </summary>
        /// <param name="yardid">YardID required</param>
        /// <param name="departmentId">Optional</param>
        [HttpGet("{yardid}")]
        [ProducesResponseType(typeof(List<Cards>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        public async Task<ActionResult<IEnumerable<Cards>>> GetCards([FromRoute] int yardid, [FromQuery] int? departmentId = null)
        {
            // Here validation precedes authorization, so an invalid request returns 400 without
            // calling the authorization service.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            //Checks if the user is authorised to view the screen.
            var _AuthorityCheck = _ixdero.AuthSvc.Authorize(Request, yardid, typeof(Cards), AuthTablePermissions.Read);

            var shiftList = new List<Cards>();

            // create w8 context
            using (WeighingSystemContext _context = _ixdero.CreateW8Context(yardid, true))
            {
                var _cards = _context.Cards as IQueryable<Cards>;
                // Without departmentId, cards of all departments are passed to the auth filter.
                if (departmentId != null)
                {
                    _cards = _cards.Where(opt => opt.DepartmentId == departmentId);
                }

                shiftList = await _cards.ApplyAuthFilters(_AuthorityCheck, yardid).ToListAsync();
            }

            return Ok(shiftList);
        }
    }
}
