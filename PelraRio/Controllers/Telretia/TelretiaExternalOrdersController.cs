/*
 * Exposes an HTTP API for listing, creating and deleting external orders stored in a per-yard
 * weighing database. Each action first asks the shared TelretiaAuthorization instance to authorize
 * the request for the yard and the needed table permission, then opens a WeighingSystemContext for
 * that yard through DBAccess. The AuthResult from that call is reused later: listing and deletion
 * pass their queries through its FilterQuery to scope rows, and creation passes it to SaveChanges.
 * A context is created inside each action and disposed when that action ends.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using System.Linq;
using System.Net;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

using PelraRio.SQL;


using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.Security.Authorization;

using PelraRio.Common.Utilities;
using PelraRio.Common.BOExtensions.WeighingSystem;

using PelraRio.APIModels.Response;

using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using Microsoft.AspNetCore.Http;

namespace PelraRio.Controllers.Telretia
{

    [FormatFilter]
    [Route("api/telretia/v1/orders")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaExternalOrdersController : Controller
    {
        /// <summary>
        /// Built in the constructor from the injected settings/security context and shared by every
        /// action of this controller instance.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaExternalOrdersController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        [HttpGet("{yardid}", Name = "GetTelretiaOrders")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> GetOrders(int yardid, [FromQuery] string regno, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] string order, [FromQuery] int processed, [FromQuery] int limit, [FromQuery] string search, [FromQuery] bool? showDeleted = false)
        {
            // The authorization result is taken before model validation, so the permission check
            // runs even for requests that end in a 400.
            AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(ExternalOrders), AuthTablePermissions.Read);
           
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardid);

            // Omitted query dates bind to DateTime.MinValue; an omitted end date is widened to
            // DateTime.MaxValue and an omitted start date to 1973-12-31, so a request with neither
            // returns rows created on or after that day.
            if (endDate == DateTime.MinValue)
            {
                endDate = DateTime.MaxValue;
            }

            if (startDate == DateTime.MinValue)
            {
                startDate = Convert.ToDateTime("1973-12-31");
            }

            // Only orders whose Processed status is below ExternalOrderStatus.Processed are
            // listed.
            IQueryable<ExternalOrders> query = ctx.ExternalOrders.Where(opt => opt.RecordCreated >= startDate && opt.RecordCreated <= endDate && opt.Processed < ExternalOrderStatus.Processed);
            if (!string.IsNullOrEmpty(regno))
            {
                // The registration number match is exact, unlike the case-insensitive substring
                // match used by search below.
                query = query.Where(m => m.VehicleRegNo == regno);
            }

            if (!string.IsNullOrEmpty(search))
            {
                // Case-insensitive substring search over the text columns; the numeric ProjectId
                // and ClientId are converted to text first, so a search of "12" matches a ClientId
                // of 312.
                query = query.Where(m => m.VehicleRegNo.ToLower().Contains(search.ToLower()) || m.ClientName.ToLower().Contains(search.ToLower()) || m.ProductName.ToLower().Contains(search.ToLower()) || m.DriverName.ToLower().Contains(search.ToLower()) || m.OrderNo.ToLower().Contains(search.ToLower()) || m.ProjectId.ToString().Contains(search.ToLower()) || m.ClientId.ToString().Contains(search.ToLower()) || m.ProductName.ToLower().Contains(search.ToLower()));
            }

            if (!string.IsNullOrEmpty(order))
            {
                // Ordering is by creation time; the value is lower-cased before comparing, so
                // "DESC" also works, and any other value leaves the rows in no specified order.
                switch (order.ToLower())
                {
                    case "desc":
                        query = query.OrderByDescending(m => m.RecordCreated);
                        break;
                    case "asc":
                        query = query.OrderBy(m => m.RecordCreated);
                        break;
                }
            }

            query = authResult.FilterQuery(query.Include(m => m.Project), yardid);

            // A limit of 0, the value when the parameter is omitted, means no cap; limit=5 returns
            // at most five rows.
            if (limit != 0)
            {
                query = query.Take(limit);
            }

            // FilterQuery is applied before Take, so the limit counts only rows the caller is
            // permitted to see. Null columns are projected as empty strings or 0 so every
            // JSON field always has a value.
            IQueryable<dynamic> orders = query.Select(m =>
            new
            {
                OrderID = m.Id,
                m.RecordDeleted,
                OrderNumber = m.OrderNo == null ? string.Empty : m.OrderNo,
                m.RecordCreated,
                ClientName = m.ClientName == null ? string.Empty : m.ClientName,
                ClientId = m.ClientId == null ? 0 : m.ClientId,
                DriverName = m.DriverName == null ? string.Empty : m.DriverName,
                LicensePlate = m.VehicleRegNo == null ? string.Empty : m.VehicleRegNo,
                ProjectName = m.Project == null || m.Project.Name == null ? string.Empty : m.Project.Name,
                ProjectId = m.ProjectId == null ? 0 : m.ProjectId,
                ProductName = m.ProductName == null ? string.Empty : m.ProductName,
                ProductID = m.ProductId == null ? 0 : m.ProductId,
                Status = m.Processed
            });

            // The query executes here, and each anonymous object serializes with the property
            // names given in the projection.
            return Ok(orders.ToList());
        }

        [HttpPost("{yardid}")]
        [ProducesResponseType(typeof(ExternalOrderView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PostExternalOrder([FromRoute] int yardid, [FromBody] APIModels.Request.ModifyExternalOrderRequest externalOrder)
        {
            // Creating an order requires Create permission on the ExternalOrders table for this
            // yard.
            AuthResult authResult = _authSvc.Authorize(Request, yardid, typeof(ExternalOrders), AuthTablePermissions.Create);

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            ExternalOrderView eoview = null;
            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardid))
            {
                if (ctx == null)
                {
                    return StatusCode((int)System.Net.HttpStatusCode.InternalServerError, new ErrorResultView("Unable to load context", "Unable to create connection to database", null));

                }

                ExternalOrders eo = new ExternalOrders();
                try
                {
                    // Fields shared by name between the request model and the entity are copied
                    // first; a failure there becomes a 400 carrying the exception rather than an
                    // unhandled error.
                    eo.CopyLikeFields(externalOrder);
                }
                catch (Exception ex)
                {
                    return StatusCode((int)System.Net.HttpStatusCode.BadRequest, new ErrorResultView("Error Updating Entity", $"Exception thrown while converting to database model", ex));
                }

                // Request-specific setup and then validation run before the entity is added, so
                // nothing is tracked for saving unless both return normally.
                eo.CreateFromRequest(externalOrder, ctx);
                eo.Validate(ctx);
                ctx.ExternalOrders.Add(eo);

                // This SaveChanges overload receives the AuthResult and yard id, unlike the plain
                // call used on delete.
                ctx.SaveChanges(authResult, yardid);

                // The response view is built after saving, so the 201 body reflects the entity's
                // state after the save.
                eoview = new ExternalOrderView(eo);
            }

            return StatusCode((int)System.Net.HttpStatusCode.Created, eoview);
        }

        [HttpDelete("{yardId}/{externalOrderId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> DeleteExternalOrder([FromRoute] int yardId, [FromRoute] int externalOrderId)
        {
            // Deleting requires Delete permission on the ExternalOrders table for this yard.
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Delete);

            using WeighingSystemContext ctx = new DBAccess().GetContext(yardId);
            if (ctx == null)
            {
                return StatusCode((int)System.Net.HttpStatusCode.InternalServerError, new ErrorResultView("Unable to load context", "Unable to create connection to database", null));
            }

            IQueryable<ExternalOrders> lookup = ctx.ExternalOrders.Where(m => m.Id == externalOrderId);
            // The id lookup is scoped by the caller's permissions, so an order outside that scope
            // is reported as not found exactly like a missing id.
            ExternalOrders context = authResult.FilterQuery(lookup, yardId).FirstOrDefault();
            if (context == null)
            {
                // The exception leaves the action rather than being returned as a result, so no
                // context changes are saved on this path.
                throw new EntityNotFoundException($"Unable to locate ExternalOrder with Id {externalOrderId}");
            }

            // Removal goes through the entity's own Delete method and is persisted by the
            // SaveChanges call that follows.
            context.Delete();
            ctx.SaveChanges();

            // Success answers 204 No Content with no body.
            return NoContent();
        }
    }
}
