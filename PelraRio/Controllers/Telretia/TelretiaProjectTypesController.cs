/*
 * Handles an HTTP GET that returns one yard's project types as the stored entities themselves, not
 * view models. The route's yard id chooses both the authorization scope and the database to open.
 * The whole ProjectTypes set is passed through the authorization result's filter and read
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/projecttypes/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    public class TelretiaProjectTypesController : ControllerBase
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaProjectTypesController(iW8SettingsSecurityContext ctx) {
            this._authSvc = new TelretiaAuthorization(ctx, null); 
        }

        [HttpGet("{yardid}", Name = "GetProjectTypes")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<ActionResult<IEnumerable<ProjectTypes>>> GetProjectTypes(int yardid)
        {
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(ProjectTypes), AuthTablePermissions.Read);

            if (!this.ModelState.IsValid)
            {
                return BadRequest(this.ModelState);
            }

            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardid))
            {
                // The await sits inside the using block, so all rows are read before the context
                // is disposed. The returned list converts implicitly to the ActionResult.
                return await authResult.FilterQuery(ctx.ProjectTypes, yardid).ToListAsync();
            }
        }
    }
}
