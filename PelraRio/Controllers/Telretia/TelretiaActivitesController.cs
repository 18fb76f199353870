/*
 * Lists the activity records in one yard's own database that fall within a date window, and turns
 * each into a display view. The action opens a context for the yard through DBAccess and fetches
 * the non-deleted activities whose RecordCreated lies in the window. For each activity it maps the
 * numeric Type to an action word, finds the linked object and the user's name, and runs a separate
 * query for each of these lookups. The file also declares a plain field holder, Activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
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
    [Route("api/telretia/v1/activites")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaActivitesController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaActivitesController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// Returns a list of activities in the given period
        /// </summary>
        [HttpGet("{yardid}", Name = "GetActivites")]
        [ProducesResponseType(typeof(List<ActivityView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public ActionResult<List<ActivityView>> GetActivites(int yardid, [FromQuery] int days,
            [FromQuery] DateTime startDate, [FromQuery] DateTime endDate)
        {
            // Checks that the caller has Select permission on the Activities table for this yard.
            AuthResult Auth = _authSvc.Authorize(Request, yardid, typeof(Activities), AuthTablePermissions.Select);

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Unset query dates bind as DateTime.MinValue. A missing end date becomes
                // MaxValue, so the window has no upper limit, and a missing start date is replaced
                // by a fixed early date.
                if (endDate == DateTime.MinValue)
                {
                    endDate = DateTime.MaxValue;
                }
                if (startDate == DateTime.MinValue)
                {
                    startDate = Convert.ToDateTime("1973-12-31");
                }

                // A nonzero days overrides any startDate and counts back from local now. For
                // example, days=7 starts the window seven days ago and leaves endDate as given. A
                // negative value moves the start into the future.
                if (days != 0)
                {
                    startDate = DateTime.Now.AddDays(days * -1);
                }

                // ToListAsync returns a task here, and its Result is read by the loop below, which
                // waits for the query to finish.
                var activities = _context.Activities.Where(m => m.RecordDeleted == false &&
                    m.RecordCreated >= startDate && m.RecordCreated <= endDate).ToListAsync();



                List<ActivityView> result = new List<ActivityView>();

                foreach (var act in activities.Result)
                {
                    ActivityView view = new ActivityView();

                    view.Date = act.RecordCreated;


                    // Types 1 and 2 both give "Created", type 3 gives sign-in or sign-out from
                    // Presence, and type 5 gives "Edited". Any other type leaves Action null.
                    switch (act.Type)
                    {
                        case 1:
                        {
                            view.Action = "Created";
                            break;
                        }
                        case 2:
                        {
                            view.Action = "Created";
                            break;
                        }

                        case 3:
                        {
                            if (act.Presence == true)
                            {
                                view.Action = "Signed In";
                            }
                            else
                            {
                                view.Action = "Signed Out";
                            }

                            break;
                        }

                        case 5:
                        {
                            view.Action = "Edited";
                            break;
                        }
                    }

                    // Only the first set id, checked in the order ticket, product, vehicle,
                    // project, decides Object. If the referenced row is not found, FirstOrDefault
                    // leaves Message null. With no id set, Object is "System" and Message stays
                    // null.
                    if (act.OrderId.HasValue == true)
                    {
                        view.Object = "Ticket";
                        view.Message = _context.Orders
                            .Where(o => o.Id == act.OrderId)
                            .Select(o => "Ticket # " + o.DepRunningNo.ToString()).FirstOrDefault();
                    }
                    else if (act.ProductId.HasValue == true)
                    {
                        view.Object = "Product";
                        view.Message = _context.Products
                            .Where(o => o.Id == act.ProductId)
                            .Select(o => o.RefNo.ToString() + " " + o.Name).FirstOrDefault();
                    }
                    else if (act.VehicleId.HasValue == true)
                    {
                        view.Object = "Vehicle";
                        view.Message = _context.Vehicles
                            .Where(o => o.Id == act.VehicleId)
                            .Select(o => o.RefNo.ToString() + " " + o.RegNo).FirstOrDefault();
                    }
                    else if (act.ProjectId.HasValue == true)
                    {
                        view.Object = "Project";
                        view.Message = _context.Projects
                            .Where(o => o.Id == act.ProjectId)
                            .Select(o => o.RefNo.ToString() + " " + o.Name).FirstOrDefault();
                    }
                    else
                    {
                        view.Object = "System";
                    }

                    // UserName stays null when the activity has no UserId or no user matches it.
                    if (act.UserId.HasValue == true)
                    {
                        view.UserName = _context.Users.Where(u => u.Id == act.UserId).Select(u => u.Name)
                            .FirstOrDefault();
                    }

                    result.Add(view);
                }

                return Ok(result);
            }
        }
    }

    /// <summary>
    /// Holds the same five values that the loop sets on each ActivityView, as public fields.
    /// </summary>
    public class Activity
    {
        public string UserName;
        public string Object;
        public string Action;
        public string Message;
        public DateTime Date;
    }
}
