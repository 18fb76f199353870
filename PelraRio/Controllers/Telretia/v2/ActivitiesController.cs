/*
 * Serves a read-only GET endpoint that returns a yard's non-deleted activity records created
 * inside a date window. The constructor builds an authorization service from the injected settings
 * context. Each request is authorized for the yard, and the resulting authority is applied to the
 * query at the end. Missing dates are widened to broad defaults, and a days value replaces the
 * start date. Rows are read from a yard-specific context, loaded with related product, vehicle,
 * project, order and user data, and projected to ActivityView.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/activites")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2", IgnoreApi = true)]
    [Produces("application/json")]
    public class ActivitiesController : ControllerBase
    {       
        private readonly SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext _iw8Ctx;

        private Security.Authorization.TelretiaAuthorization authSvc;

        public ActivitiesController(SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext ixdero)
        {           

            _iw8Ctx = ixdero;

            authSvc = new TelretiaAuthorization(ixdero, null);
        }

        /// <summary>
        /// This method is used to get the activities from the database - V2.
        /// </summary>
        /// <param name="yardid">Yard Id</param>
        /// <returns>List of Activites</returns>
        [HttpGet("{yardid}")]
        [ProducesResponseType(typeof(List<ActivityView>), StatusCodes.Status200OK)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]

        public async Task<IActionResult> GetActivitesV2(int yardId, [FromQuery]int? days, [FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
        {
            // The authority depends only on the request and yard id, so it is obtained before any
            // date handling; ApplyAuthFilters consumes it at the end of the query.
            var _authority = authSvc.Authorize(Request, yardId, typeof(Activities), AuthTablePermissions.Read);   
            
            // With neither date supplied, the window runs from a fixed early bound to
            // DateTime.MaxValue, so only deletion and auth filtering limit the rows.
            if(startDate == null)
            {
                startDate = DateTime.Parse("1753-01-01T00:00:00");
            }

            if(endDate == null)
            {
                endDate = DateTime.MaxValue;
            }

            // days overrides any startDate that was passed.
            if (days != null)
            {
                var start = DateTime.Now;
                
                start = start.AddDays((int)days * -1);

                // Formatting only the date part and parsing it back cuts the time to midnight, so
                // days=7 at 15:30 gives midnight seven days earlier and days=0 gives today's
                // midnight.
                startDate = DateTime.Parse(start.ToString("yyyy-MM-ddT00:00:00"));          
            }

            var _context = new SQL.DBAccess().GetContext(yardId);

            // Both date bounds are inclusive, so a record created exactly at endDate is returned.
            var activities = await _context.Activities
                .Where(m => m.RecordDeleted == false && (m.RecordCreated >= startDate && m.RecordCreated <= endDate))
                .Include(opt => opt.Product)
                .Include(opt => opt.Vehicle)
                .Include(opt => opt.Project)
                .Include(opt => opt.Order)
                .Include(opt => opt.User)
                .ApplyAuthFilters(_authority, yardId)
            .Select(itm => new ActivityView(itm)).ToListAsync();
                      
            return Ok(activities);
        }
    }
}
