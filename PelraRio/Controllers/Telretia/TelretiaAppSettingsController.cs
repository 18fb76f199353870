/*
 * Returns the app settings rows of one yard, optionally limited to one department. The action
 * checks Select permission on the AppSettings table and the bound model state. It then opens that
 * yard's context through DBAccess, adds the department filter only when one is given, and returns
 * the resulting list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/appsettings")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaAppSettingsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaAppSettingsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// Returns the app settings of the yard, optionally filtered by department
        /// </summary>
        [HttpGet("{yardid}", Name = "GetAppSettings")]
        [ProducesResponseType(typeof(List<AppSettingView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<ActionResult<IEnumerable<AppSettingView>>> GetAppSettings(
            [FromRoute] int yardid, [FromQuery] int? departmentId = null)
        {
            AuthResult auth = _authSvc.Authorize(Request, yardid, typeof(AppSettings), AuthTablePermissions.Select);

            // A query value that cannot be bound, such as a non-integer departmentId, is recorded
            // in ModelState and answered with 400.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                IQueryable<AppSettings> query = _context.AppSettings;
                // With no departmentId every row is returned. The filter is composed on the
                // IQueryable, so it runs in the database query.
                if (departmentId.HasValue)
                {
                    query = query.Where(opt => opt.DepartmentId == departmentId);
                }
                var result = await query.ToListAsync();

                // The AppSettings entities are returned as loaded and are not mapped to
                // AppSettingView.
                return Ok(result);
            }
        }
    }
}
