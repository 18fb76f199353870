/*
 * Exposes HTTP endpoints that list, create, update and soft-delete weighing tickets (Orders rows
 * with their OrderLines) in a per-yard database chosen by the route's yardid. Every action first
 * authorizes the caller against the injected settings/security context, then opens its own yard
 * context through DBAccess and disposes it when the response is built. The create paths copy
 * names, reference numbers and addresses from referenced clients, projects, hauliers and vehicles
 * onto the ticket, take the next department running number, save once so lines get ids, then price
 * each line through PriceManager and save again.
 */
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using Microsoft.AspNetCore.Mvc;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using System.Net;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases;
using Microsoft.AspNetCore.Http.Extensions;
using PelraRio.Common.Models;
using PelraRio.APIModels.Response;
using PelraRio.Common.Utilities;
using Newtonsoft.Json;
using PelraRio.Security.Authorization;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Runtime.ExceptionServices;
using PelraRio.ErrorHandling.Models;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions.Managers;

using ErrorResult = PelraRio.ErrorHandling.Models.ErrorResultView;
using StatusCodes = PelraRio.SQL.Databases.WeighingSystem.OrderStatuses;

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// Routes resolve under api/telretia/v1/tickets and each action takes the yard id from the
    /// path. Because the class derives from Controller without the ApiController attribute, an
    /// invalid ModelState does not stop the request by itself, which is why most actions test
    /// ModelState explicitly after authorizing.
    /// </summary>
    [FormatFilter]
    [Route("api/telretia/v1/tickets")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaTicketsController : Controller
    {

        /// <summary>
        /// Built from the injected settings/security context. Its Authorize calls run before any
        /// yard database is opened and return the AuthResult that later drives row filtering
        /// (FilterQuery) and per-ticket permission checks (HasObjectPermission).
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;
        /// <summary>
        /// Besides feeding the authorization service, this context is where PostOrderMobile looks
        /// up scale definitions (IW8Scales), which are read from here rather than from the per-yard
        /// database.
        /// </summary>
        private readonly iW8SettingsSecurityContext _ctx;

        /// <summary>
        /// Both fields rest on the same injected context instance, so authorization lookups and
        /// scale lookups share one DbContext, while ticket data always comes from a separate yard
        /// context opened inside each action.
        /// </summary>
        public TelretiaTicketsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
            _ctx = ctx;
        }

        /// <summary>
        /// Gets ticket information for a given yard.
        /// </summary>
        /// <param name="yardid">Yard ID</param>
        /// <param name="regno">Filter to only return tickets for a vehicle registration number (optional)</param>
        /// <param name="status">Filter to only return tickets for a particular status (optional)</param>
        /// <param name="ticket">Filter to only return a specific ticket (optional)</param>
        /// <param name="limit">How many results to return (optional, default is 50)</param>
        /// <param name="order">Asc or Desc order for results (optional, default is desc)</param>
        /// <param name="days">Determines how many days before current date to search within (0 means no limit, optional, default of 0)</param>
        /// <param name="startDate">Filters tickets for a date range (optional)</param>
        /// <param name="endDate">Filters tickets for a date range (optional)</param>
        /// <param name="departmentId">Filter for Department Id</param>
        /// <param name="clientid">Filter for tickets with particular ClientId</param>
        /// <param name="pageSize">JSON results returned in Pages. PageSize relates to total amount of results returned in one page.</param>
        /// <param name="page">This is which page number is being returned</param>
        /// <param name="altResponse">true: if you want to return a more frugal response with less info</param>
        /// <param name="useCreatedDate">true: if you are using current date for filtering and you want to ignore the timezone offset for the S2DateTime in that particular yard</param>
        [HttpGet("{yardid}", Name = "GetTelretiaTickets")]
        [ProducesResponseType(typeof(ScaleTicketView[]), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Forbidden)]
        public IActionResult GetTelretiaTickets(
            int yardid,
            [FromQuery] string regno,
            [FromQuery] int[] status,
            [FromQuery] int ticket,
            [FromQuery] int limit,
            [FromQuery] string order,
            [FromQuery] string search,
            [FromQuery] int days,
            [FromQuery] DateTime startDate,
            [FromQuery] DateTime endDate,
            [FromQuery] int clientid,
            [FromQuery] int? departmentId = null,
            [FromQuery] bool? altResponse = false,
            [FromQuery] int? page = null,
            [FromQuery] int? pageSize = null,
            [FromQuery] bool useCreatedDate = false)
        {
            //Setting User Level
            AuthResult authedUser = _authSvc.Authorize(Request, yardid, typeof(Orders), AuthTablePermissions.Read);

            // Query binding problems, such as a non-numeric status value or an unparseable date,
            // surface here as a 400 carrying the ModelState errors; this check runs only after
            // Authorize has been called.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            //database requests are ordered by RecordCreate by default, can be reversed          
            bool reverse = false;

            // A fresh context for the yard's own database is opened per request and disposed at
            // the end of the using block, so the query is materialized with ToList before the
            // response views are built from the loaded entities.
            using (var ctx = new DBAccess().GetContext(yardid))
            {
                //Connect to yard, check for begin time                                           
                if (endDate == DateTime.MinValue)
                {
                    // An endDate that was not supplied binds as DateTime.MinValue; replacing it
                    // with MaxValue leaves the upper bound of the range open.
                    endDate = DateTime.MaxValue;
                }

                if (startDate == DateTime.MinValue)
                {
                    // A startDate that was not supplied is replaced by a fixed early date so that
                    // the lower bound admits every realistic ticket date.
                    startDate = Convert.ToDateTime("1973-12-31");
                }

                //Filter for days amount            
                if (days != 0)
                {
                    // A non-zero days value overrides any startDate sent. Worked example: days=1
                    // gives (1-1)*-1 = 0, so the range starts at today's midnight; days=7 gives
                    // -6, so it starts at midnight six days back, covering today plus the six days
                    // before. DateTime.Now is the server's local time.
                    startDate = DateTime.Now;
                    startDate = startDate.AddDays((days - 1) * -1);
                    // Truncating to the date drops the time of day so the whole first day of the
                    // window is included.
                    startDate = startDate.Date;
                }

                // Order lines are loaded with product and its unit, group and type, plus
                // department and external order, because the ticket views are built from these
                // navigations after the query has run. Soft-deleted tickets are removed here
                // before any other filter applies.
                var data = ctx.Orders
                    .Include(opt => opt.OrderLines).ThenInclude(opt => opt.Product).ThenInclude(opt => opt.Unit)
                    .Include(opt => opt.Department)
                    .Include(opt => opt.OrderLines).ThenInclude(opt => opt.Product).ThenInclude(opt => opt.ProductGroup)
                    .Include(opt => opt.OrderLines).ThenInclude(opt => opt.Product).ThenInclude(opt => opt.ProductType)
                    .Include(opt => opt.ExternalOrder)
                    .Where(opt => opt.RecordDeleted == false);

                if (useCreatedDate)
                {
                    // With useCreatedDate the range is tested against RecordCreated only, with
                    // both ends inclusive.
                    data = data.Where(opt => opt.RecordCreated >= startDate && opt.RecordCreated <= endDate);
                }
                else
                {
                    // Otherwise the lower and upper bounds are two separate Where clauses, each
                    // met by any one of DeliveryDate, FinishedDateTime, S1DateTime or S2DateTime,
                    // so one date may satisfy the start and a different one the end. Example: a
                    // ticket whose only dates are S1DateTime two days after start and an empty
                    // S2DateTime passes both, through the alternatives that judge a ticket still
                    // missing its second weighing on S1DateTime alone.
                    data = data.Where(ticket =>
                        (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate >= startDate : false) ||
                        (ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime >= startDate : false) ||
                        (
                            (ticket.S1DateTime >= startDate || ticket.S2DateTime >= startDate) ||
                            (ticket.S2DateTime == null && !(ticket.S1DateTime < startDate))
                        )
                    )
                    .Where(ticket =>
                        (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate <= endDate : false) ||
                        (ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime <= endDate : false) ||
                        (
                            (ticket.S1DateTime <= endDate || ticket.S2DateTime <= endDate) ||
                            (ticket.S2DateTime == null && !(ticket.S1DateTime > endDate))
                        )
                    );
                }

                //Drivers should only be able to see their own tickets.
                if (authedUser.AuthedAccount.AccountType == AccountType.Driver)
                {
                    // Driver accounts only see tickets whose VehicleRegNo matches their own RegNo,
                    // compared upper-cased on both sides; this restriction is applied on top of
                    // any regno filter the driver passes. The cast assumes a driver account
                    // carries an IW8Drivers object.
                    var driverRegNo = ((IW8Drivers)authedUser.AuthedAccount.Account).RegNo;
                    data = data.Where(opt =>
                        opt.VehicleRegNo.ToUpper() == driverRegNo.ToUpper()
                    );
                }

                //Begin Filtering
                if (departmentId != null) data = data.Where(opt => opt.DepartmentId == departmentId);
                // This regno filter compares the value as given, without the upper-casing used for
                // drivers, so whether case matters is left to the database collation.
                if (!string.IsNullOrEmpty(regno)) { data = data.Where(opt => opt.VehicleRegNo == regno); }
                // Unbound integer query parameters arrive as 0, so zero for clientid (and for
                // ticket below) means no filter; departmentId is nullable and null means no
                // filter.
                if (clientid != 0) { data = data.Where(t => t.ClientId == clientid); }

                if (status.Length > 0)
                {
                    // Copying the statuses into a List lets the Contains call be translated by EF
                    // into an IN list, so several status values combine as OR.
                    var statuses = new List<int>(status);
                    data = data.Where(opt => statuses.Contains(opt.Status));
                }
                else
                {
                    // When no status is given, only finished tickets are returned; open tickets
                    // appear only if their status is requested explicitly.
                    data = data.Where(opt => opt.Status == (int)StatusCodes.FINISHED);
                }

                // A specific ticket id narrows to at most one row, still subject to the date
                // range, status and access filters above.
                if (ticket != 0) { data = data.Where(t => t.Id == ticket); }

                if (!string.IsNullOrEmpty(order))
                    switch (order.ToLower())
                    {
                        // "desc", "top" and any unrecognized value, in any letter case, all give
                        // newest first; only "asc" sorts oldest first. An empty order string skips
                        // the switch and also keeps newest first.
                        case "desc":
                        case "top":
                            reverse = false;
                            break;
                        case "asc":
                            reverse = true;
                            break;
                        default:
                            reverse = false;
                            break;
                    }

                // Sorting is always on RecordCreated, whichever date fields the range filter used.
                data = reverse ? data.OrderBy(opt => opt.RecordCreated) : data.OrderByDescending(opt => opt.RecordCreated);

                //Filter to see what this user has access to
                data = authedUser.FilterQuery(data, yardid);
                // The limit is applied after the access filter, so it caps only rows the caller is
                // allowed to see; zero, the value when the parameter is omitted, applies no cap.
                if (limit != 0) { data = data.Take(limit); }
                // Everything matched up to the limit is loaded into memory here; the paging below
                // slices this list rather than querying the database per page.
                List<Orders> results = data.ToList();

                // Paging needs both page and pageSize; if either is missing, the unpaged
                // collection response at the end is returned.
                if (page != null && pageSize != null)
                {
                    // TotalResults counts the list after the limit was applied, so with limit=100
                    // and 300 matching tickets it reports 100.
                    var resultCount = results.Count;

                    if (altResponse != null && altResponse == true)
                    {
                        // Paged envelope with the shorter ScaleTicketViewV2 items. Example:
                        // page=3, pageSize=20 skips 40 and takes 20; with 45 results only 5 come
                        // back. Page 0 gives a negative Skip, which LINQ treats as skipping
                        // nothing, so it returns the same slice as page 1.
                        var altPacket = new SearchResultsView<ScaleTicketViewV2>()
                        {
                            MetaData = new ResultsMetaView()
                            {
                                TotalResults = resultCount,
                                PageNumber = (int)page,
                                PageSize = (int)pageSize
                            },
                            Results = results
                                        .Skip(((int)page - 1) * (int)pageSize)
                                        .Take((int)pageSize)
                                        .Select(v => new ScaleTicketViewV2(v))
                                        .ToArray()
                        };
                        // RecordsReturned is filled after slicing because the last page can hold
                        // fewer items than PageSize.
                        altPacket.MetaData.RecordsReturned = altPacket.Results.Length;
                        return Ok(altPacket);
                    }

                    // Same envelope and slicing arithmetic, but with the full ScaleTicketView
                    // items.
                    var packet = new SearchResultsView<ScaleTicketView>()
                    {
                        MetaData = new ResultsMetaView()
                        {
                            TotalResults = resultCount,
                            PageNumber = (int)page,
                            PageSize = (int)pageSize
                        },
                        Results = results
                                    .Skip(((int)page - 1) * (int)pageSize)
                                    .Take((int)pageSize)
                                    .Select(x => new ScaleTicketView(x))
                                    .ToArray()
                    };
                    // Set after slicing for the same reason as the short-response branch.
                    packet.MetaData.RecordsReturned = packet.Results.Length;
                    return Ok(packet);

                }

                // Without paging the response is a bare collection of views rather than a
                // SearchResultsView envelope, in either the short or the full form.
                if (altResponse != null && altResponse == true)
                    return Ok(results.Select(order => new ScaleTicketViewV2(order)));

                return Ok(results.Select(order => new ScaleTicketView(order)));
            }
        }

        /// <summary>
        /// API mobile input endpoint for communications between the scale and mobile applications.
        /// </summary>
        [HttpPost("{yardid}/mobile")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult PostOrderMobile([FromRoute] int yardid, [FromBody] CreateOrderMobileRequest order)
        {
            // Requires Create permission on the Orders table for this yard before the body is read
            // or any yard data is touched.
            AuthResult authedUser = _authSvc.Authorize(Request, yardid, typeof(Orders), AuthTablePermissions.Create);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The ticket is assembled field by field from the mobile request instead of binding an
            // Orders entity directly, so only the fields set below reach the database.
            var newOrder = new Orders();

            using (var ctx = new DBAccess().GetContext(yardid))
            {
                // A null context means the yard id could not be turned into a database connection;
                // this is reported as 500 with the yard id in the message.
                if (ctx == null)
                {
                    return StatusCode(500, new
                    {
                        Error = $"Unable to create db context for yard id {yardid}"
                    });
                }

                bool taxExempt = false;
                // Creation time falls back from the request's RecordCreated to its S2DateTime and
                // finally to the current UTC time.
                newOrder.RecordCreated = order.RecordCreated ?? order.S2DateTime ?? DateTime.UtcNow;

                // The project is applied first so its price structure and tax exemption win; the
                // client and hauler blocks below only fill a price structure still empty or switch
                // exemption on while it is still false.
                if (order.ProjectId != null)
                {
                    var project = ctx.Projects.Include(opt => opt.PriceList).FirstOrDefault(opt => opt.Id == order.ProjectId);

                    if (project == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = $"ProjectId provided ({order.ProjectId}) does not exist"
                        });
                    }

                    newOrder.ProjectId = order.ProjectId ?? default;
                    newOrder.ProjectRefNo = project.RefNo;
                    newOrder.ProjectName = project.Name;
                    newOrder.ProjectAddress1 = project.Address1;
                    newOrder.ProjectAddress2 = project.Address2;
                    newOrder.PriceStructure = project.PriceList?.PriceStructure;
                    // A null project exemption counts as not exempt.
                    taxExempt = project.TaxExempt ?? false;
                }

                if (order.ClientId != null)
                {
                    var client = ctx.Clients.Include(opt => opt.PriceList).FirstOrDefault(opt => opt.Id == order.ClientId);

                    if (client == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = $"ClientId provided ({order.ClientId}) does not exist"
                        });
                    }

                    newOrder.ClientId = order.ClientId ?? default;
                    newOrder.ClientRefNo = client.RefNo;
                    newOrder.ClientName = client.Name;
                    newOrder.ClientAddress1 = client.Address1;
                    newOrder.ClientAddress2 = client.Address2;
                    newOrder.ClientGroup = client.ClientGroup;
                    newOrder.ClientGroupId = client.ClientGroupId;
                    // The client's price list only supplies the price structure when the project
                    // did not provide one.
                    if (string.IsNullOrEmpty(newOrder.PriceStructure)) newOrder.PriceStructure = client.PriceList?.PriceStructure;
                    // Tax exemption accumulates as an OR across project, client and hauler.
                    // Example: project not exempt, client exempt gives true, and the hauler check
                    // can no longer change it.
                    if (taxExempt == false) taxExempt = client.TaxExempt;
                }

                if (order.HaulerId != null)
                {
                    // The hauler is looked up in the Clients table like the client; only its name
                    // and addresses are copied, and it never supplies a price structure.
                    var haulier = ctx.Clients.FirstOrDefault(opt => opt.Id == order.HaulerId);

                    if (haulier == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = $"HaulerId provided ({order.HaulerId}) does not exist"
                        });
                    }

                    newOrder.HaulerName = haulier.Name;
                    newOrder.HaulerAddress1 = haulier.Address1;
                    newOrder.HaulerAddress2 = haulier.Address2;
                    if (taxExempt == false) taxExempt = haulier.TaxExempt;
                }

                // A vehicle is mandatory for mobile tickets. VehicleId takes precedence over
                // VehicleRegNo, and when neither is present the request is rejected below with
                // 400.
                if (order.VehicleId != null)
                {
                    var vehicle = ctx.Vehicles.FirstOrDefault(opt => opt.Id == order.VehicleId);
                    if (vehicle == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = $"VehicleId provided ({order.VehicleId}) does not exist"
                        });
                    }

                    newOrder.VehicleId = vehicle.Id;
                    newOrder.VehicleRefNo = vehicle.RefNo;
                    newOrder.VehicleRegNo = vehicle.RegNo;
                }
                else if (!string.IsNullOrEmpty(order.VehicleRegNo))
                {
                    // Registration numbers are matched case-insensitively, and the ticket stores
                    // the vehicle record's own spelling. With no ordering, if several vehicles
                    // share the registration, which one is used is up to the database.
                    var vehicle = ctx.Vehicles.FirstOrDefault(opt => opt.RegNo.ToUpper() == order.VehicleRegNo.ToUpper());

                    if (vehicle == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = "VehicleRegNo provided (" + order.VehicleRegNo + ") does not exist"
                        });
                    }

                    newOrder.VehicleId = vehicle.Id;
                    newOrder.VehicleRefNo = vehicle.RefNo;
                    newOrder.VehicleRegNo = vehicle.RegNo;
                }
                else
                {
                    return BadRequest(new ErrorResult(
                        "Invalid Input",
                        "VehicleId or VehicleRegNo must be specified for mobile orders"
                    ));
                }

                //if department set in json, use it, otherwise use the department assigned to the card
                if (order.DepartmentId != null)
                {
                    // An explicit department id is used as is; its existence is checked after both
                    // branches.
                    newOrder.DepartmentId = (int)order.DepartmentId;
                }
                else
                //select the department for the order by looking for the last card which was used for this vehicle
                {
                    //get the department id from the card, or set a valid one 
                    var newDepartmentId = ctx.Cards
                                     .Where(opt => opt.VehicleId == newOrder.VehicleId)
                                     .OrderByDescending(opt => opt.Id)
                                     .Select(opt => opt.DepartmentId)
                                     .FirstOrDefault();

                    // Falls back to the lowest-id department that is not deleted; First throws
                    // InvalidOperationException if no such department exists. The result is
                    // written back into order.DepartmentId because the price-structure lookup and
                    // the price manager settings below read it from the request rather than from
                    // newOrder.
                    order.DepartmentId = newDepartmentId ?? ctx.Departments.Where(opt => opt.RecordDeleted == false).OrderBy(opt => opt.Id).Select(opt => opt.Id).First();
                    newOrder.DepartmentId = (int)order.DepartmentId;
                }

                // This check covers explicit and derived ids alike; an explicit id that matches no
                // department returns 400 here. A department row marked deleted is still accepted
                // when named explicitly.
                var department = ctx.Departments.FirstOrDefault(opt => opt.Id == newOrder.DepartmentId);

                if (department == null)
                {
                    return BadRequest(new ErrorResult(
                        "Invalid Input",
                        $"Department id {order.DepartmentId} does not exist"
                    ));
                }

                // The price structure fallback chain ends here: project, then client, then the
                // department's price list. FirstOrDefault yields null when the department row is
                // not found.
                if (string.IsNullOrEmpty(newOrder.PriceStructure))
                {
                    newOrder.PriceStructure = ctx.Departments.Include(opt => opt.PriceList)
                        .Where(opt => opt.Id == order.DepartmentId)
                        .Select(opt => opt.PriceList.PriceStructure).FirstOrDefault();
                }

                // Mobile tickets are created already finished, with these fixed flag values and no
                // payment recorded.
                newOrder.RecordDeleted = false;
                newOrder.Dfd = false;
                newOrder.Payment = false;
                newOrder.PaymentCard = false;
                newOrder.PaymentCheck = false;
                newOrder.PrintPrice = true;
                newOrder.PrintMedia = false;
                newOrder.CashMachineUsed = false;
                // Finish time is the second weighing time, else the first, else the current UTC
                // time.
                newOrder.FinishedDateTime = order.S2DateTime ?? order.S1DateTime ?? DateTime.UtcNow;
                newOrder.Status = (int)StatusCodes.FINISHED;
                newOrder.BypassCashDrawerUpdate = false;
                newOrder.MinimumCharge = 0;
                newOrder.IncludeTransport = false;
                newOrder.S2DateTime = order.S2DateTime;
                // The pre-increment changes the tracked department row, so its new LastRunningNo
                // is written by the same SaveChanges that inserts the ticket, and the ticket
                // receives that incremented number.
                newOrder.DepRunningNo = ++department.LastRunningNo;

                // This unit row is the starting value, and it is also used when no scale matches
                // or the scale's unit code is not in the list below.
                var unit = ctx.Units.Find(8);
                var scaleId = order.ScaleId?.ToUpper();
                // Scales are matched by ScaleId ignoring case in the settings context; when the
                // request carries no ScaleId, scaleId is null.
                var scale = _ctx.IW8Scales.FirstOrDefault(opt => opt.ScaleId.ToUpper() == scaleId);
                if (scale != null)
                {
                    // Maps the scale's unit code to a row of the yard's Units table. The chosen
                    // unit is used only to convert the incoming S1 and S2 weights.
                    switch (scale.Unit.ToUpper())
                    {
                        case "TONN":
                            unit = ctx.Units.Find(1);
                            break;
                        case "KG":
                            unit = ctx.Units.Find(2);
                            break;
                        case "G":
                            unit = ctx.Units.Find(3);
                            break;
                        case "LB":
                            unit = ctx.Units.Find(8);
                            break;
                        case "OZ":
                            unit = ctx.Units.Find(9);
                            break;
                        case "TON_US":
                            unit = ctx.Units.Find(5);
                            break;
                        case "TON_UK":
                            unit = ctx.Units.Find(13);
                            break;
                        case "M3":
                            unit = ctx.Units.Find(7);
                            break;
                        default:
                            unit = ctx.Units.Find(8);
                            break;
                    }
                }

                // Converts the incoming weights from the scale's unit and product prices from the
                // product's own unit into the default measurement unit before they are stored on
                // the lines.
                var unitCon = new TelretiaConversions(ctx);
                var newOrderLines = new List<OrderLines>();

                //In the case the tickets doesn't contain any order lines then we'll create them to be able to finish a ticket
                if (order.OrderLines == null || order.OrderLines.Count == 0)
                {
                    var product = ctx.Products.Include(opt => opt.Unit).FirstOrDefault(opt => opt.Id == order.ProductId);
                    if (product == null)
                    {
                        return StatusCode(400, new
                        {
                            Error = $"ProductId provided ({order.ProductId}) doesn't exist"
                        });
                    }

                    // Because ?? binds tighter than ?:, this reads (product.TaxExempt ??
                    // taxExempt) ? true : taxExempt. Trace: product true gives true; product false
                    // gives taxExempt; product null gives taxExempt. The line is exempt when
                    // either the product or the order-level parties are exempt.
                    var lineTaxExempt = product.TaxExempt ?? taxExempt ? true : taxExempt;

                    newOrderLines.Add(new OrderLines()
                    {
                        ProductId = order.ProductId ?? default,
                        ProductName = product.Name,
                        ProductCategory = product.Category,
                        ProductRefNo = product.RefNo,
                        ProductUnitPrice = unitCon.PriceToDefaultMU((decimal)product.UnitPrice, product.Unit),
                        CalcFormula = product.CalcFormulaId,
                        WheighingNo = 1,
                        AdjustmentWeight = 0,
                        BaseAmount = 0,
                        Vatpercent = lineTaxExempt ? 0.0m : product.Vatpercent,
                        UnitId = product.UnitId,
                        S1DateTime = order.S1DateTime,
                        S1Weight = unitCon.WeightToDefaultMU(order.S1Weight ?? default, unit),
                        S2DateTime = order.S2DateTime,
                        S2Weight = unitCon.WeightToDefaultMU(order.S2Weight ?? default, unit),
                        M3stk = order.M3stk,
                        StorageId = order.StorageID
                    });
                }
                else
                {
                    // Products for every line are fetched in one query and matched in memory, so
                    // repeated product ids are fine. Every line receives the same order-level
                    // S1/S2 weights and times; only ProductId and StorageID vary per line, and
                    // WheighingNo counts from 1 in request order.
                    var olProdIds = order.OrderLines.Select(opt => opt.ProductId).ToList();
                    var prods = ctx.Products.Include(opt => opt.Unit).Where(opt => olProdIds.Contains(opt.Id)).ToList();
                    for (int olIndex = 0; olIndex < order.OrderLines.Count; ++olIndex)
                    {
                        // An unknown product returns 400 before anything is written, since the
                        // first SaveChanges comes later.
                        var prod = prods.FirstOrDefault(p => p.Id == order.OrderLines[olIndex].ProductId);
                        if (prod == null)
                        {
                            return StatusCode(400, new
                            {
                                Error = $"ProductId provided ({order.OrderLines[olIndex].ProductId}) does not exist"
                            });
                        }

                        var lineTaxExempt = prod.TaxExempt ?? taxExempt ? true : taxExempt;
                        newOrderLines.Add(new OrderLines()
                        {
                            ProductId = order.OrderLines[olIndex].ProductId,
                            ProductName = prod.Name,
                            ProductCategory = prod.Category,
                            ProductRefNo = prod.RefNo,
                            ProductUnitPrice = unitCon.PriceToDefaultMU((decimal)prod.UnitPrice, prod.Unit),
                            CalcFormula = prod.CalcFormulaId,
                            WheighingNo = (olIndex + 1),
                            AdjustmentWeight = 0,
                            BaseAmount = 0,
                            Vatpercent = lineTaxExempt ? 0.0m : prod.Vatpercent,
                            UnitId = prod.UnitId,
                            S1DateTime = order.S1DateTime,
                            S1Weight = unitCon.WeightToDefaultMU(order.S1Weight ?? default, unit),
                            S2DateTime = order.S2DateTime,
                            S2Weight = unitCon.WeightToDefaultMU(order.S2Weight ?? default, unit),
                            M3stk = order.M3stk,
                            StorageId = order.OrderLines[olIndex].StorageID
                        });
                    }
                }

                // Without an explicit direction it is derived from the first line: true when the
                // first weighing was heavier than the second. Example: S1Weight 18000 and S2Weight
                // 7000 give true. Both branches above leave at least one line here, so First does
                // not throw.
                if (order.Direction != null)
                {
                    newOrder.Direction = (bool)order.Direction;
                }
                else
                {
                    var firstOrderline = newOrderLines.First();
                    newOrder.Direction = firstOrderline.S1Weight > firstOrderline.S2Weight;
                }

                // Attaching the lines through the navigation lets EF insert them together with the
                // ticket and fill their order reference.
                newOrder.OrderLines = newOrderLines;
                ctx.Orders.Add(newOrder);
                // First save, through the overload taking the AuthResult and yard id, inserts the
                // ticket, its lines and the department's new running number. Line ids exist only
                // after this, and PriceManager loads each line by id.
                ctx.SaveChanges(authedUser, yardid);

                // Price settings are scoped to order.DepartmentId, which is non-null by this point
                // because the department branch above wrote it back.
                var priceMgr = new PriceManager(ctx, new AppSettingsManager(ctx).GetPriceManagerSettings((Int32)order.DepartmentId));

                foreach (var ol in newOrder.OrderLines)
                {
                    // SetOrderline loads the saved line and its dependent entities by id. If that
                    // fails the response is 500, while the ticket and its unpriced lines remain
                    // stored from the first save.
                    if (!priceMgr.SetOrderline(ol.Id))
                        return StatusCode(
                            500,
                            new ErrorResult(
                                "Unable to set base amount",
                                $"Unable to load orderline {ol.Id} or dependent entities after saving"
                            )
                        );

                    // The price manager's result replaces the line's base amount and unit price
                    // and records which pricing method was used.
                    var pd = priceMgr.GetPrice();
                    ol.BaseAmount = pd.OrderLinePrice;
                    ol.ProductUnitPrice = pd.ProductUnitPrice;
                    ol.PricingMethod = (int)pd.Method;
                }

                // Second save persists the pricing fields, this time through the parameterless
                // overload.
                ctx.SaveChanges();
            }

            // Responds 201 with an OrderView built from the in-memory ticket, not with the
            // ScaleTicketView shapes the other actions return.
            return StatusCode((int)HttpStatusCode.Created, new Common.BOExtensions.ViewModels.OrderView(newOrder));
        }

        /// <summary>
        /// Creates a ticket from a full Orders entity bound from the body. Each nonzero foreign key
        /// is checked for existence, with zero and null both meaning unset; snapshot fields are
        /// copied from referenced rows, lines are normalized, the per-ticket permission is checked,
        /// and the ticket is saved, priced and saved again.
        /// </summary>
        [HttpPost("{yardid}")]
        [ProducesResponseType(typeof(ScaleTicketView), (int)HttpStatusCode.Created)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Forbidden)]
        public IActionResult PostOrders([FromRoute] int yardid, [FromBody] Orders orders, [FromQuery] bool altResponse = false)
        {

            // This is the table-level check; the per-ticket permission check comes later, once
            // department, client and line fields hold their final values.
            AuthResult authedUser = _authSvc.Authorize(Request, yardid, typeof(Orders), AuthTablePermissions.Create);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var ctx = new DBAccess().GetContext(yardid))
            {
                // The client's snapshot overwrites whatever names, addresses and ClientGroupId the
                // caller sent.
                if (orders.ClientId != null && orders.ClientId != 0)
                {
                    var client = ctx.Clients.SingleOrDefault(c => c.Id == orders.ClientId);

                    if (client == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"ClientId {orders.ClientId} does not exist"
                        ));
                    }

                    orders.ClientRefNo = client.RefNo;
                    orders.ClientName = client.Name;
                    orders.ClientAddress1 = client.Address1;
                    orders.ClientAddress2 = client.Address2;
                    orders.ClientGroup = client.ClientGroup;
                    orders.ClientGroupId = client.ClientGroupId;
                }

                // The group check runs after the client copy, so it validates the client's group
                // when a client was given, and the caller's own value otherwise.
                if (orders.ClientGroupId != null && orders.ClientGroupId != 0 && !ctx.ClientGroups.Any(opt => opt.Id == orders.ClientGroupId))
                {
                    return BadRequest(new ErrorResult(
                        "InvalidInput",
                        $"ClientGroupId {orders.ClientGroupId} does not exist"
                    ));
                }

                if (orders.ZoneId != null && orders.ZoneId != 0 && !ctx.TransportZones.Any(opt => opt.Id == orders.ZoneId))
                {
                    return BadRequest(new ErrorResult(
                        "Invalid Input",
                        $"ZoneId {orders.ZoneId} does not exist"
                    ));
                }

                // The supplier is only checked for existence; nothing is copied from it.
                if (orders.SupplierId != null && orders.SupplierId != 0)
                {
                    var supplier = ctx.Clients.SingleOrDefault(opt => opt.Id == orders.SupplierId);

                    if (supplier == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"SupplierId {orders.SupplierId} does not exist"
                        ));
                    }
                }

                if (orders.SupplierProjectId != null && orders.SupplierProjectId != 0 && !ctx.Projects.Any(opt => opt.Id == orders.SupplierProjectId))
                {
                    return BadRequest(new ErrorResult(
                        "Invalid Input",
                        $"SupplierProjectId {orders.SupplierProjectId} does not exist"
                    ));
                }

                if (orders.HaulierId != null && orders.HaulierId != 0)
                {
                    var hauler = ctx.Clients.SingleOrDefault(c => c.Id == orders.HaulierId);

                    if (hauler == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"HaulierId {orders.HaulierId} does not exist"
                        ));
                    }

                    // Only the hauler's name and addresses are copied onto the ticket.
                    orders.HaulerName = hauler.Name;
                    orders.HaulerAddress1 = hauler.Address1;
                    orders.HaulerAddress2 = hauler.Address2;
                }

                if (orders.VehicleId != null && orders.VehicleId != 0)
                {
                    // Loading the owner lets the vehicle's owner name become the ticket's driver
                    // name; a vehicle without an owner yields a null driver.
                    var vehicle = ctx.Vehicles.Include(opt => opt.Owner).SingleOrDefault(v => v.Id == orders.VehicleId);

                    if (vehicle == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"VehicleId {orders.VehicleId} does not exist"
                        ));
                    }

                    orders.VehicleRefNo = vehicle.RefNo;
                    orders.VehicleRegNo = vehicle.RegNo;
                    orders.VehicleDriver = vehicle.Owner?.Name;
                }

                if (orders.ProjectId != null && orders.ProjectId != 0)
                {
                    var project = ctx.Projects.SingleOrDefault(p => p.Id == orders.ProjectId);

                    if (project == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"ProjectId {orders.ProjectId} does not exist"
                        ));
                    }

                    // Project snapshot, including its ProjectTypeId.
                    orders.ProjectRefNo = project.RefNo;
                    orders.ProjectName = project.Name;
                    orders.ProjectAddress1 = project.Address1;
                    orders.ProjectAddress2 = project.Address2;
                    orders.ProjectTypeId = project.ProjectTypeId;
                }


                if (orders.VehicleId != null && orders.VehicleId != 0)
                {
                    var vehicle = ctx.Vehicles.Include(opt => opt.Owner).SingleOrDefault(v => v.Id == orders.VehicleId);

                    orders.VehicleRefNo = vehicle.RefNo;
                    orders.VehicleRegNo = vehicle.RegNo;
                    orders.VehicleDriver = vehicle.Owner?.Name;
                }

                // From here on, references that copy nothing are only tested for existence, and an
                // unknown id returns 400 naming the field.
                if (orders.ExternalOrderId != null && orders.ExternalOrderId != 0)
                {
                    if (!ctx.ExternalOrders.Any(opt => opt.Id == orders.ExternalOrderId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"ExtnerlOrderId {orders.ExternalOrderId} does not exist"
                        ));
                    }
                }

                if (orders.UserId != null && orders.UserId != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.UserId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"UserId {orders.UserId} does not exist"
                        ));
                    }
                }

                if (orders.LinkedOrderId != null && orders.LinkedOrderId != 0)
                {
                    if (!ctx.Orders.Any(opt => opt.Id == orders.LinkedOrderId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"LinkedOrderId (Orders.Id) {orders.LinkedOrderId} does not exist"
                        ));
                    }
                }

                if (orders.TrailerId != null && orders.TrailerId != 0)
                {
                    // Trailers are vehicles, so TrailerId is validated against the Vehicles table.
                    if (!ctx.Vehicles.Any(opt => opt.Id == orders.TrailerId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"TrailerId {orders.TrailerId} does not exist"
                        ));
                    }
                }

                if (orders.StorageId != null && orders.StorageId != 0)
                {
                    if (!ctx.Storages.Any(opt => opt.Id == orders.StorageId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"StorageId {orders.StorageId} does not exist"
                        ));
                    }
                }

                if (orders.TransportRouteId != null && orders.TransportRouteId != 0)
                {
                    // Route details are loaded with each detail's client and its postcode because
                    // the route text below is built from them.
                    var transportRoute = ctx.TransportRoutes
                        .Where(opt => opt.Id == orders.TransportRouteId)
                        .Include(opt => opt.TransportRouteDetails)
                            .ThenInclude(opt => opt.Client)
                            .ThenInclude(opt => opt.PostCode)
                        .FirstOrDefault();

                    if (transportRoute == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"TransportRouteId {orders.TransportRouteId} does not exist"
                        ));
                    }
                    // Only routes with details produce text; otherwise TransportRouteTxt keeps
                    // whatever the caller sent.
                    if (transportRoute.TransportRouteDetails.Count > 0)
                    {
                        var routeTxtBuilder = new System.Text.StringBuilder();
                        transportRoute.TransportRouteDetails.ToList().ForEach(routeDetail =>
                        {
                            // Each detail adds one CRLF-terminated line of the form route order,
                            // client name, then postcode and first address in parentheses; missing
                            // client parts render as empty text. Lines follow the order of the
                            // loaded collection, since no sort is applied.
                            routeTxtBuilder.Append($"{routeDetail.RouteOrder} - {routeDetail.Client?.Name} ({routeDetail.Client?.PostCode?.PostCode} / {routeDetail.Client?.Address1})\r\n");
                        });
                        orders.TransportRouteTxt = routeTxtBuilder.ToString();
                    }
                }

                // TareCleanUserId and the user references that follow are validated against the
                // Users table.
                if (orders.TareCleanUserId != null && orders.TareCleanUserId != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.TareCleanUserId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"TareCleanUserId (UserId) {orders.TareCleanUserId} does not exist"
                        ));
                    }
                }

                if (orders.GrossSupplierUserId != null && orders.GrossSupplierUserId != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.GrossSupplierUserId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"GrossSupplierUserId (User.Id) {orders.GrossSupplierUserId} does not exist"
                        ));
                    }
                }

                if (orders.FinishedById != null && orders.FinishedById != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.FinishedById))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"FinishedById (User.Id) {orders.FinishedById} does not exist"
                        ));
                    }
                }

                if (orders.UnFinishedById != null && orders.UnFinishedById != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.UnFinishedById))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"UnFinishedById (User.Id) {orders.UnFinishedById} does not exist"
                        ));
                    }
                }

                if (orders.CurrentlyOpenedById != null && orders.CurrentlyOpenedById != 0)
                {
                    if (!ctx.Users.Any(opt => opt.Id == orders.CurrentlyOpenedById))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"CurrentlyOpenedById (User.Id) {orders.CurrentlyOpenedById} does not exist"
                        ));
                    }
                }

                if (orders.CashDrawerId != null && orders.CashDrawerId != 0)
                {
                    if (!ctx.CashDrawer.Any(opt => opt.Id == orders.CashDrawerId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"CashDrawerId {orders.CashDrawerId} does not exist"
                        ));
                    }
                }

                if (orders.ProductLimitId != null && orders.ProductLimitId != 0)
                {
                    if (!ctx.ProductLimits.Any(opt => opt.Id == orders.ProductLimitId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"ProductLimitId {orders.ProductLimitId} does not exist"
                        ));
                    }
                }

                if (orders.SupplierDriversLicenseId != null && orders.SupplierDriversLicenseId != 0)
                {
                    if (!ctx.DriversLicenses.Any(opt => opt.Id == orders.SupplierDriversLicenseId))
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"SupplierDriversLicenseId {orders.SupplierDriversLicenseId}"
                        ));
                    }
                }

                // A DepartmentId of 0 is replaced by department id 1 before the existence check,
                // so an unset department does not fail validation as long as that row exists.
                orders.DepartmentId = orders.DepartmentId == 0 ? 1 : orders.DepartmentId;
                var department = ctx.Departments
                    .Where(opt => opt.Id == orders.DepartmentId)
                    .FirstOrDefault();

                if (department == null)
                {
                    return BadRequest(new ErrorResult(
                        "Invalid Input",
                        $"DepartmentId {orders.DepartmentId} does not exist"
                    ));
                }

                // The pre-increment changes the tracked department row, and the new running number
                // is saved with the ticket.
                orders.DepRunningNo = ++department.LastRunningNo;

                // A RecordCreated left at its default binds as MinValue and is replaced with the
                // current UTC time.
                orders.RecordCreated = orders.RecordCreated == DateTime.MinValue ? DateTime.UtcNow : orders.RecordCreated;
                // Null flags are stored as false.
                orders.Dfd = orders.Dfd ?? false;
                orders.RecordDeleted = orders.RecordDeleted ?? false;

                // Weighing numbers are reassigned 1, 2, 3 in request order, overwriting any values
                // sent.
                var olIndex = 1; //WheighingNo must be 1 or higher
                var unitCon = new TelretiaConversions(ctx);
                foreach (var ol in orders.OrderLines)
                {
                    // Resetting the id makes EF insert the line as a new row instead of treating
                    // it as an existing one.
                    if (ol.Id != 0) ol.Id = 0; // just in case the id is inside of the Create request.

                    if (ol.ProductId == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"OrderLine is missing productId"
                        ));
                    }

                    // Product snapshot fields below overwrite whatever the caller sent on the
                    // line.
                    var product = ctx.Products.Include(opt => opt.Unit).SingleOrDefault(p => p.Id == ol.ProductId);

                    if (product == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid Input",
                            $"ProductId {ol.ProductId} does not exist"
                        ));
                    }

                    // Unset creation and edit times on each line become the current UTC time.
                    ol.RecordCreated = ol.RecordCreated == DateTime.MinValue ? DateTime.UtcNow : ol.RecordCreated;
                    ol.RecordEdited = ol.RecordEdited == DateTime.MinValue ? DateTime.UtcNow : ol.RecordEdited;
                    ol.ProductRefNo = product.RefNo;
                    ol.ProductName = product.Name;
                    ol.ProductCategory = product.Category;
                    // This converted unit price is provisional for lines priced below, where
                    // PriceManager overwrites it.
                    ol.ProductUnitPrice = unitCon.PriceToDefaultMU(product.UnitPrice, product.Unit);
                    ol.UnitId = product.UnitId;
                    ol.S1DateTime = ol.S1DateTime ?? DateTime.UtcNow;
                    ol.WheighingNo = olIndex;
                    ol.AdjustmentWeight = ol.AdjustmentWeight ?? 0;
                    // VAT is zeroed only when the product's TaxExempt is true; null counts as
                    // taxable, and client or project exemptions are not consulted here.
                    ol.Vatpercent = product.TaxExempt == true ? 0 : product.Vatpercent;

                    olIndex++;
                }

                // The object-level check runs against the fully populated ticket; failure throws
                // InsufficientPermissionsException rather than returning a result, and nothing has
                // been saved yet.
                if (!authedUser.HasObjectPermission(orders, AuthTablePermissions.Create, yardid))
                    throw new InsufficientPermissionsException(
                        "User does not have create permissions for this ticket"
                    );

                // Adding the ticket also tracks its lines, which are inserted with it alongside
                // the modified department row.
                ctx.Orders.Add(orders);

                try
                {
                    // A database failure here returns 500 with the exception wrapped in the
                    // ErrorResult.
                    ctx.SaveChanges();
                }
                catch (Exception ex)
                {
                    return StatusCode(
                        500, 
                        new ErrorResult(
                            "Internal Error", 
                            "Exception thrown while attempting to write changes to database", 
                            ex
                        )
                    );
                }

                //Calculate pricing for all orderLines after the order has been saved
                var ProdCost = new PriceManager(ctx, new AppSettingsManager(ctx).GetPriceManagerSettings(orders.DepartmentId));
                // The query is deferred and runs in the foreach after the save. Lines that arrived
                // with a BaseAmount keep it and are not priced; only lines with a null BaseAmount
                // go through PriceManager.
                var productsOl = orders.OrderLines.Where(opt => opt.BaseAmount == null);

                foreach (var ol in productsOl)
                {
                    // Pricing needs the saved line id; on failure the response is 500 while the
                    // ticket stays stored from the first save.
                    if (!ProdCost.SetOrderline(ol.Id))
                        return StatusCode(
                            500,
                            new ErrorResult(
                                "Unable to set base amount",
                                $"Unable to load orderline {ol.Id} or dependent entities after saving"
                            )
                        );

                    var pd = ProdCost.GetPrice();
                    ol.BaseAmount = pd.OrderLinePrice;
                    ol.ProductUnitPrice = pd.ProductUnitPrice;
                    ol.PricingMethod = (int)pd.Method;
                }

                try
                {
                    // Second save persists the pricing results, with the same error handling as
                    // the first.
                    ctx.SaveChanges();
                }
                catch (Exception ex)
                {
                    return StatusCode(
                        500, 
                        new ErrorResult(
                            "Internal Error", 
                            "Exception thrown while attempting to write changes to database", 
                            ex
                        )
                    );
                }

                // altResponse chooses the shorter ScaleTicketViewV2 over ScaleTicketView, both
                // returned with 201.
                if (altResponse) return StatusCode((int)HttpStatusCode.Created, new ScaleTicketViewV2(orders));
                return StatusCode((int)HttpStatusCode.Created, new ScaleTicketView(orders));

            }
        }

        /// <summary>
        /// Updates a ticket in telretia.
        /// </summary>
        /// <param name="yardid">yard ID for yard to post to.
        /// Please note: Telretia expects DateTime information to already be converted during translation to database.</param>
        /// <param name="orderRequest">ticket information.</param> 
        [HttpPut("{yardid}")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Forbidden)]
        public IActionResult PutTicket([FromRoute] int yardid, [FromBody] Orders orderRequest)
        {

            // Table-level Edit permission; per-ticket checks follow once the stored ticket is
            // loaded.
            AuthResult authedUser = _authSvc.Authorize(Request, yardid, typeof(Orders), AuthTablePermissions.Edit);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Yard id 0 is rejected with an empty 400, after authorization has already run.
            if (yardid == 0)
            {
                return BadRequest();
            }

            using (var ctx = new DBAccess().GetContext(yardid))
            {
                // The stored ticket is loaded with its lines and tracked; it is the entity that
                // actually gets saved, and the request only supplies values for it.
                var origOrder = ctx.Orders.Include(opt => opt.OrderLines).FirstOrDefault(opt => opt.Id == orderRequest.Id);

                if (origOrder == null)
                {
                    return NotFound(new ErrorResult(
                        "Entity Not Found",
                        $"Order with ID {orderRequest.Id} cannot be located"
                    ));
                }

                // First per-ticket check: the caller must be allowed to edit the ticket as it
                // currently stands.
                if (!authedUser.HasObjectPermission(origOrder, AuthTablePermissions.Edit, yardid))
                    throw new InsufficientPermissionsException(
                        "User does not have edit permissions for this ticket"
                    );

                //need hostname for cleaning up old open tickets...
                orderRequest.HostName = origOrder.HostName;
                // Running number, row version and creation time also come from the stored ticket,
                // so a request cannot change them through the field copy below.
                orderRequest.DepRunningNo = origOrder.DepRunningNo;
                orderRequest.RecordVersion = origOrder.RecordVersion;
                orderRequest.RecordCreated = origOrder.RecordCreated;
                // An unset edit time becomes the current UTC time.
                orderRequest.RecordEdited = orderRequest.RecordEdited == DateTime.MinValue ? DateTime.UtcNow : orderRequest.RecordEdited;

                // The client snapshot is refreshed from the Clients table whenever a client id is
                // sent.
                if (orderRequest.ClientId != null && orderRequest.ClientId != 0)
                {
                    var client = ctx.Clients.SingleOrDefault(c => c.Id == orderRequest.ClientId);

                    if (client == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid ClientId",
                            $"ClientId {orderRequest.ClientId} does not exist"
                        ));
                    }

                    orderRequest.ClientRefNo = client.RefNo;
                    orderRequest.ClientName = client.Name;
                    orderRequest.ClientAddress1 = client.Address1;
                    orderRequest.ClientAddress2 = client.Address2;
                    orderRequest.ClientGroup = client.ClientGroup;
                    orderRequest.ClientGroupId = client.ClientGroupId;
                }

                // Only the project's reference number and name are refreshed; project addresses
                // keep the values in the request.
                if (orderRequest.ProjectId != null && orderRequest.ProjectId != 0)
                {
                    var project = ctx.Projects.SingleOrDefault(p => p.Id == orderRequest.ProjectId);

                    if (project == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid ProjectId",
                            $"ProjectId {orderRequest.ProjectId} does not exist"
                        ));
                    }
                    orderRequest.ProjectRefNo = project.RefNo;
                    orderRequest.ProjectName = project.Name;
                }

                // Only the hauler's name and first address line are refreshed; HaulerAddress2
                // keeps the request's value.
                if (orderRequest.HaulierId != null && orderRequest.HaulierId != 0)
                {
                    var hauler = ctx.Clients.SingleOrDefault(c => c.Id == orderRequest.HaulierId);

                    if (hauler == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid HaulierId",
                            $"HaulierId {orderRequest.HaulierId} does not exist"
                        ));
                    }

                    orderRequest.HaulerAddress1 = hauler.Address1;
                    orderRequest.HaulerName = hauler.Name;
                }

                if (orderRequest.VehicleId != null && orderRequest.VehicleId != 0)
                {
                    var vehicle = ctx.Vehicles.Include(opt => opt.Owner).SingleOrDefault(v => v.Id == orderRequest.VehicleId);

                    if (vehicle == null)
                    {
                        return BadRequest(new ErrorResult(
                            "Invalid VehicleId",
                            $"VehicleID {orderRequest.VehicleId} does not exist"
                        ));
                    }

                    orderRequest.VehicleRegNo = vehicle.RegNo;
                    orderRequest.VehicleDriver = vehicle.Owner?.Name;
                    orderRequest.VehicleRefNo = vehicle.RefNo;
                }

                // The finish time is stamped only on the transition into FINISHED. A request that
                // re-sends FINISHED for an already finished ticket keeps the FinishedDateTime it
                // carries.
                if (orderRequest.Status == (int)StatusCodes.FINISHED && origOrder.Status != (int)StatusCodes.FINISHED)
                {
                    orderRequest.FinishedDateTime = orderRequest.FinishedDateTime ?? DateTime.UtcNow;
                }

                // Each nullable flag takes the request value, else the stored value, else false.
                // Example: PaymentCard omitted (null) with stored true stays true, while an
                // explicit false overwrites it.
                orderRequest.RecordDeleted = orderRequest.RecordDeleted ?? origOrder.RecordDeleted ?? false;
                orderRequest.AllFieldsRequired = orderRequest.AllFieldsRequired ?? origOrder.AllFieldsRequired ?? false;
                orderRequest.Payment = orderRequest.Payment ?? origOrder.Payment ?? false;
                orderRequest.PaymentCard = orderRequest.PaymentCard ?? origOrder.PaymentCard ?? false;
                orderRequest.PaymentCheck = orderRequest.PaymentCheck ?? origOrder.PaymentCheck ?? false;
                orderRequest.PrintPrice = orderRequest.PrintPrice ?? origOrder.PrintPrice ?? false;
                orderRequest.PrintMedia = orderRequest.PrintMedia ?? origOrder.PrintMedia ?? false;
                orderRequest.IncludeTransport = orderRequest.IncludeTransport ?? origOrder.IncludeTransport ?? false;
                orderRequest.CashMachineUsed = orderRequest.CashMachineUsed ?? origOrder.CashMachineUsed ?? false;
                // The raw direction is captured before defaulting so the recalculation at the end
                // can tell whether the caller actually sent one.
                var sentDirection = orderRequest.Direction;
                orderRequest.Direction = orderRequest.Direction ?? origOrder.Direction ?? false;
                orderRequest.BypassCashDrawerUpdate = orderRequest.BypassCashDrawerUpdate ?? origOrder.BypassCashDrawerUpdate ?? false;
                orderRequest.Dfd = orderRequest.Dfd ?? origOrder.Dfd ?? false;

                // A DepartmentId of 0 keeps the stored department.
                orderRequest.DepartmentId = orderRequest.DepartmentId == 0 ? origOrder.DepartmentId : orderRequest.DepartmentId;

                // Second per-ticket check on the merged values: the caller must also be allowed to
                // edit the ticket as it will be after the update, for example after a department
                // or client change.
                if (!authedUser.HasObjectPermission(orderRequest, AuthTablePermissions.Edit, yardid))
                    throw new InsufficientPermissionsException(
                        "User does not have edit permissions for this ticket"
                    );

                //just to be sure updated stuff is copied
                try
                {
                    // Values reach the database only through the tracked origOrder, since
                    // orderRequest itself is never attached to the context; a failure while
                    // copying returns 400.
                    EntityPatch.CopyLikeFields<Orders>(origOrder, orderRequest);
                }
                catch (Exception ex)
                {
                    return BadRequest(new ErrorResult(
                        "Unable to update entity",
                        "Exception thrown while copying field values",
                        ex
                    ));
                }

                //update orderlines
                foreach (var ol in orderRequest.OrderLines)
                {
                    // Lines with Id 0 are appended as new rows without product lookup, weighing
                    // numbers or pricing. Stored lines absent from the request are left as they
                    // are, since this loop never removes any.
                    if (ol.Id == 0)
                    {
                        origOrder.OrderLines.Add(ol);
                    }
                    else
                    {
                        // A non-zero line id must belong to this ticket, otherwise 400. Returning
                        // here leaves the database unchanged, because SaveChanges has not run yet.
                        var origOl = origOrder.OrderLines.FirstOrDefault(opt => opt.Id == ol.Id);

                        if (origOl == null)
                        {
                            return BadRequest(new ErrorResult(
                                "Invalid Order.OrderLine.Id",
                                $"OrderLine.Id {ol.Id} does not belong to this order"
                            ));
                        }

                        // The line's creation time is kept from the stored line; an unset edit
                        // time becomes the current UTC time.
                        ol.RecordCreated = origOl.RecordCreated;
                        ol.RecordEdited = ol.RecordEdited == DateTime.MinValue ? DateTime.UtcNow : ol.RecordEdited;

                        // Base amount is recomputed from the request line's weights and unit
                        // price, with missing weights counted as 0. Example: S1Weight 12000,
                        // S2Weight 4000, ProductUnitPrice 0.05 gives |12000 - 4000| × 0.05 = 400;
                        // the absolute value makes the weighing order irrelevant.
                        var weightDif = Math.Abs((ol.S1Weight ?? 0) - (ol.S2Weight ?? 0));
                        ol.BaseAmount = weightDif * ol.ProductUnitPrice;

                        try
                        {
                            // Copies the request line's values onto the tracked stored line; a
                            // failure returns 400 before anything is saved.
                            EntityPatch.CopyLikeFields<OrderLines>(origOl, ol, false);
                        }
                        catch (Exception ex)
                        {
                            return BadRequest(new ErrorResult(
                                "Unable to update orderline",
                                "Exception thrown while copying field values",
                                ex
                            ));
                        }
                    }
                }

                //Recalculate the direction, unless one was sent
                origOrder.Direction = sentDirection ?? orderRequest.OrderLines.Sum(opt => opt.S1Weight) > orderRequest.OrderLines.Sum(opt => opt.S2Weight);

                // Saves through the overload taking the AuthResult and yard id, as the mobile
                // create does.
                ctx.SaveChanges(authedUser, yardid);
                // The response is built from orderRequest after its defaults were filled, not from
                // a reload of the saved ticket.
                var scaleTicket = new ScaleTicketViewV2(orderRequest);
                return Ok(scaleTicket);
            }
        }

        /// <summary>
        /// Soft-deletes a ticket identified by the Id in the request body; the other body fields
        /// are ignored.
        /// </summary>
        [HttpDelete("{yardid}")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResult), (int)HttpStatusCode.Forbidden)]
        public IActionResult Delete(int yardid, [FromBody] Orders order)
        {
            // Authorize is called with only the request and yard id, without a table type or
            // permission level.
            AuthResult authedUser = _authSvc.Authorize(Request, yardid);

            // Yard id 0 is rejected only after authorization has run.
            if (yardid == 0)
            {
                return BadRequest();
            }

            using (var ctx = new DBAccess().GetContext(yardid))
            {
                // FilterQuery restricts the lookup to tickets the caller may see, so a ticket that
                // exists but is outside the caller's scope is reported the same way as a missing
                // one.
                var entity = authedUser.FilterQuery(ctx.Orders.Where(m => m.Id == order.Id), yardid).SingleOrDefault();
                if (entity == null)
                {
                    // No matching ticket throws EntityNotFoundException instead of returning a
                    // NotFound result.
                    throw new EntityNotFoundException();
                }

                // Soft delete: the row stays and its lines are untouched, while the list endpoint
                // drops it through its RecordDeleted filter.
                entity.RecordDeleted = true;

                // Update marks the whole entity as modified, so every column of the loaded row is
                // written back with RecordDeleted now true.
                ctx.Orders.Update(entity);
                ctx.SaveChanges(authedUser, yardid);

                // The response body is the stored ticket entity itself, now flagged as deleted.
                return Ok(entity);
            }
        }

        /// <summary>
        /// Builds PriceManagerSettings from department-scoped application settings fetched in one
        /// bulk call, parsing each stored string into the type the setting needs.
        /// </summary>
        private PriceManagerSettings GetPriceManagerSettings(WeighingSystemContext w8Ctx, Int32 departmentId)
        {
            var amMgr = new AppSettingsManager(w8Ctx);
            // Each request pairs a setting name with the default value to use when the setting is
            // not stored.
            var appsettingsreqs = new List<BulkAppSettingRequest>(){
                new BulkAppSettingRequest("ProductMinTotalExcludesTax",false),
                new BulkAppSettingRequest("MinimumTicketCharge",0),
                new BulkAppSettingRequest("AllowNegativeNetWeights",false),
                new BulkAppSettingRequest("BusinessType",0),
                new BulkAppSettingRequest("UseAdvancedPriceLists",false),
            };

            // The department id scopes the lookup, so departments may hold different pricing
            // rules.
            var appsettings = amMgr.GetBulkAppSettings(appsettingsreqs, departmentId: departmentId);

            // Values come back as strings and are parsed here; bool.Parse, decimal.Parse and
            // int.Parse throw FormatException on text they cannot read, and BusinessType is cast
            // from its integer to the BusinessTypes enum.
            return new PriceManagerSettings()
            {
                ProductMinTotalExcludesTax = bool.Parse(appsettings.FindByName("ProductMinTotalExcludesTax").Value),
                MinimumTicketCharge = decimal.Parse(appsettings.FindByName("MinimumTicketCharge").Value),
                AllowNegativeNetWeights = bool.Parse(appsettings.FindByName("AllowNegativeNetWeights").Value),
                BusinessType = (Common.Enums.General.BusinessTypes)int.Parse(appsettings.FindByName("BusinessType").Value),
                UseAdvancedPriceLists = bool.Parse(appsettings.FindByName("UseAdvancedPriceLists").Value),
            };
        }


    }
}
