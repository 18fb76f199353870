/*
 * Exposes an HTTP API for weighing tickets of a yard, where a ticket is an order row plus its
 * order lines in the yard's weighing database. Each action opens its own context through DBAccess
 * for the yard id in the route, so no state is shared between requests except the database itself.
 * GET searches tickets by licence plate and date range or by ticket id. POST fills a new order
 * from the client, project, vehicle and product records, numbers it and inserts it, while PUT
 * merges an incoming order with its stored row and lines before saving. POST and PUT both rescale
 * line weights through WeightToDefaultMU and return the saved ticket in the same flattened shape
 * that GET builds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Gallera
{
    /// <summary>
    /// IgnoreApi hides these routes from API description tools, and FormatFilter lets a format
    /// value in the route or query pick the response formatter.
    /// </summary>
    [FormatFilter]
    [Route("api/gallera/v1/tickets")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GalleraTicketsController: Controller
    {
        /// <summary>
        /// Holds no state; every action creates and disposes its own database context.
        /// </summary>
        public GalleraTicketsController()
        {

        }

        #region GetTickets
        /// <summary>
        /// Has two search modes, chosen by which query values are present. A non-empty regno takes
        /// priority and uses the date range, status and order. Otherwise a non-zero ticket looks up
        /// one order id and ignores the other filters. Missing query integers bind as 0 and missing
        /// dates as DateTime.MinValue, which the code treats as not given. The route name is what
        /// the POST and PUT responses point to.
        /// </summary>
        [HttpGet("{yardid}", Name = "GetGalleraTickets")]
        public async Task<IActionResult> GetTickets(int yardid, [FromQuery] string regno, [FromQuery] int status, [FromQuery] int ticket, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] string order)
        {

            // Binding errors, such as a yardid or date that cannot be parsed, are returned as 400
            // with the details.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The yard id picks which weighing database the context connects to; the using block
            // disposes the context when the action returns.
            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                if (!string.IsNullOrEmpty(regno))
                {
                    // An unset end date becomes an open upper bound, so a search with only a start
                    // date returns everything from that point on.
                    if (endDate == DateTime.MinValue)
                    {
                        endDate = DateTime.MaxValue;
                    }

                    // An unset start date becomes a fixed early date, so with neither bound given
                    // the search covers every ticket for the plate.
                    if (startDate == DateTime.MinValue)
                    {
                        startDate = Convert.ToDateTime("1973-12-31");
                    }

                    // Inner join of orders with their lines: each result row is one order line
                    // carrying a copy of its order's fields. An order with three lines therefore
                    // appears three times, and an order with no lines never appears. The plate
                    // filter and the RecordCreated range, inclusive at both ends, run in the
                    // database. ToListAsync then loads the rows before the remaining filters are
                    // applied.
                    var query = await context.Orders.Join(
                        context.OrderLines,
                        o => o.Id,
                        ol => ol.OrderId,
                        (o, ol) => new
                        {
                            OrderLines = ol,
                            Orders = o
                        }).Select(m => new
                        {
                            TicketId = m.Orders.Id,
                            m.Orders.RecordCreated,
                            m.Orders.Status,
                            TicketNumber = m.Orders.DepRunningNo,
                            m.Orders.ClientName,
                            m.Orders.ClientId,
                            DriverName = m.Orders.VehicleDriver,
                            LicensePlate = m.Orders.VehicleRegNo,
                            m.Orders.ProjectName,
                            m.Orders.ProjectId,
                            Finished = m.Orders.FinishedDateTime,
                            TicketDetails = new
                            {
                                m.OrderLines.ProductName,
                                TareWeight = m.OrderLines.S1Weight,
                                GrossWeight = m.OrderLines.S2Weight,
                                TareTme = m.OrderLines.S1DateTime,
                                GrossTime = m.OrderLines.S2DateTime
                            }
                        }).Where(m => m.LicensePlate == regno && (m.RecordCreated >= startDate && m.RecordCreated <= endDate)).ToListAsync();

                    // Status 0 means no status filter; any other value is matched in memory
                    // against the rows already loaded.
                    if (status != 0)
                    {
                        query = query.Where(m => m.Status == status).ToList();
                    }

                    if (!string.IsNullOrEmpty(order))
                    {
                        // Only asc or desc, in any letter case, sort by creation time; any other
                        // value keeps the order the database returned.
                        switch (order.ToLower())
                        {
                            case "desc":
                                query = query.OrderByDescending(m => m.RecordCreated).ToList();
                                break;

                            case "asc":
                                query = query.OrderBy(m => m.RecordCreated).ToList();
                                break;
                        }
                    }

                    // An empty result is reported as 404 rather than an empty list, for example
                    // for a plate whose tickets all lie outside the date range.
                    if (query.Count() == 0)
                    {
                        return NotFound();
                    }

                    return Ok(query);

                }
                else if (ticket != 0)
                {

                    // Uses the same projection as the plate search but filters only by order id;
                    // status, order and the dates are ignored here. An existing order with no
                    // lines still yields 404.
                    var query = await context.Orders.Join(
                        context.OrderLines,
                        o => o.Id,
                        ol => ol.OrderId,
                        (o, ol) => new
                        {
                            OrderLines = ol,
                            Orders = o
                        }).Select(m => new
                        {
                            TicketId = m.Orders.Id,
                            m.Orders.RecordCreated,
                            m.Orders.Status,
                            TicketNumber = m.Orders.DepRunningNo,
                            m.Orders.ClientName,
                            m.Orders.ClientId,
                            DriverName= m.Orders.VehicleDriver,
                            LicensePlate = m.Orders.VehicleRegNo,
                            m.Orders.ProjectName,
                            m.Orders.ProjectId,
                            Finished = m.Orders.FinishedDateTime,
                            TicketDetails = new
                            {
                                m.OrderLines.ProductName,
                                TareWeight = m.OrderLines.S1Weight,
                                GrossWeight = m.OrderLines.S2Weight,
                                TareTme = m.OrderLines.S1DateTime,
                                GrossTime = m.OrderLines.S2DateTime
                            }
                        }).Where(m => m.TicketId == ticket).ToListAsync();

                    if (query.Count() == 0)
                    {
                        return NotFound();
                    }

                    return Ok(query);
                }
                else
                {
                    // With neither a plate nor a ticket number there is nothing to search, and the
                    // action answers 404 instead of listing all tickets.
                    return NotFound();
                }

            }

        }
        #endregion

        #region PostOrders
        /// <summary>
        /// Inserts the posted order with its lines after copying descriptive fields from the
        /// referenced client, project, vehicle and product rows. The stored ticket thus keeps names
        /// and reference numbers as they were at creation. A yardid of 0 is refused before any
        /// context is opened.
        /// </summary>
        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostOrders([FromRoute] int yardid, [FromBody] Orders orders)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (yardid == 0)
            {
                return BadRequest();
            }

            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                #region Set load and ship captains
                // The lookup runs only for a set, non-zero ClientId; both checks are needed
                // because the id is nullable and 0 also counts as no client. The client's
                // reference, name, addresses and group are copied onto the order.
                if (orders.ClientId != 0)
                {
                    if (orders.ClientId != null)
                    {
                        var client = context.Clients.SingleOrDefault(c => orders.ClientId == c.Id);
                        orders.ClientRefNo = client.RefNo;
                        orders.ClientName = client.Name;
                        orders.ClientAddress1 = client.Address1;
                        orders.ClientAddress2 = client.Address2;
                        orders.ClientGroup = client.ClientGroup;
                        orders.ClientGroupId = client.ClientGroupId;
                    }
                }

                // The same rule applies to the project: only a non-null, non-zero id copies its
                // reference number and name.
                if (orders.ProjectId != 0)
                {
                    if (orders.ProjectId != null)
                    {
                        var project = context.Projects.SingleOrDefault(p => orders.ProjectId == p.Id);
                        orders.ProjectRefNo = project.RefNo;
                        orders.ProjectName = project.Name;
                    }

                }

                // Only the vehicle's reference number is copied; driver and plate come from the
                // posted order itself.
                if (orders.VehicleId != 0)
                {
                    if (orders.VehicleId != null)
                    {
                        var vehicle = context.Vehicles.SingleOrDefault(v => orders.VehicleId == v.Id);
                        orders.VehicleRefNo = vehicle.RefNo;
                    }

                }
                #endregion

                #region Adjust unit to application settings
                // The AppDBUnit setting holds a unit id, parsed as an integer and compared with
                // each line's UnitId.
                var dbunit = context.AppSettings.SingleOrDefault(a => a.Name == "AppDBUnit");
                int appUnit = Convert.ToInt32(dbunit.Value);

                // Each posted line receives its product's category, name, reference, unit price
                // and VAT percent. It also starts with weighing number 1 and zero adjustment
                // weight and base amount.
                foreach (var ol in orders.OrderLines)
                {
                    var item = context.Products.SingleOrDefault(p => ol.ProductId == p.Id);

                    ol.ProductCategory = item.Category;
                    ol.ProductName = item.Name;
                    ol.ProductRefNo = item.RefNo;
                    ol.ProductUnitPrice = item.UnitPrice;
                    ol.WheighingNo = 1;
                    ol.AdjustmentWeight = 0;
                    ol.BaseAmount = 0;
                    ol.Vatpercent = item.Vatpercent;

                    // Weights are rescaled only when the line's unit differs from the setting. A
                    // null UnitId also counts as different and is passed on, and the helper
                    // returns the weight unchanged when either unit is not found. Null weights
                    // stay null.
                    if (appUnit != ol.UnitId)
                    {
                        if (ol.S1Weight != null)
                        {
                            ol.S1Weight = WeightToDefaultMU(ol.S1Weight, appUnit, ol.UnitId, yardid);
                        }

                        if (ol.S2Weight != null)
                        {
                            ol.S2Weight = WeightToDefaultMU(ol.S2Weight, appUnit, ol.UnitId, yardid);
                        }
                    }

                }
                #endregion

                #region Set department running number
                // The next number is the highest DepRunningNo among department 1 orders plus one,
                // or 1 when that department has none. With existing numbers 7 and 12, for example,
                // the new ticket gets 13. The order is then placed in department 1.
                var _runningNo = context.Orders.OrderByDescending(o=>o.DepRunningNo).Where(o => o.DepartmentId == 1).FirstOrDefault()?.DepRunningNo ?? 0;
                orders.DepRunningNo = _runningNo + 1;
                orders.RecordCreated = DateTime.Now;
                orders.DepartmentId = 1;
                context.Orders.Add(orders);
                #endregion

                // Saving assigns the database-generated Id to the order, which the following query
                // needs in order to find the new rows.
                await context.SaveChangesAsync();

                // Reads the ticket back in the GET shape, with each line's Id added so that a
                // client can send it in a later PUT.
                var query = await context.Orders.Join(
                        context.OrderLines,
                        o => o.Id,
                        ol => ol.OrderId,
                        (o, ol) => new
                        {
                          OrderLines = ol,
                          Orders = o
                        }).Select(m => new
                        {
                          TicketId = m.Orders.Id,
                          m.Orders.RecordCreated,
                          m.Orders.Status,
                          TicketNumber = m.Orders.DepRunningNo,
                          m.Orders.ClientName,
                          m.Orders.ClientId,
                          DriverName = m.Orders.VehicleDriver,
                          LicensePlate = m.Orders.VehicleRegNo,
                          m.Orders.ProjectName,
                          m.Orders.ProjectId,
                          m.Orders.FinishedDateTime,
                          TicketDetails = new
                          {
                            m.OrderLines.Id,
                            m.OrderLines.ProductName,
                            TareWeight = m.OrderLines.S1Weight,
                            GrossWeight = m.OrderLines.S2Weight,
                            TareTme = m.OrderLines.S1DateTime,
                            GrossTime = m.OrderLines.S2DateTime
                        }
                        }).Where(m => m.TicketId == orders.Id).ToListAsync();

                  // Answers 201 with a location built from the GET route and the yard id only. The
                  // body wraps the row list in a property named query.
                  return CreatedAtRoute("GetGalleraTickets", new { yardid }, new { query });
            }
               
            
        }
        #endregion
        #region PutTicket

        /// <summary>
        /// Updates an existing order and its lines from the posted object while keeping stored
        /// values for fields the client must not change. The posted order is not loaded first; it
        /// is attached as modified, so its columns are written from the posted or reset values.
        /// </summary>
        [HttpPut("{yardid}")]
        public async Task<IActionResult> PutTicket([FromRoute] int yardid, [FromBody] Orders order)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (yardid == 0)
            {
                return BadRequest();
            }

            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                // GetDatabaseValues queries the stored row by the order's key and yields null when
                // there is none; in that case the posted values are kept as they are.
                var orig = context.Entry(order).GetDatabaseValues();
                Orders originalOrder = null;

                // The stored lines are read without tracking, so the posted line objects with the
                // same keys can be attached by Update later without clashing with tracked copies.
                var originalLines = context.OrderLines.AsNoTracking().Where(ol => ol.OrderId == order.Id).ToList();
                              
                if (orig!=null)
                {
                    
                    // Host name, running number, version and creation time come from the stored
                    // row, so a PUT cannot renumber a ticket or move its creation time.
                    originalOrder = (Orders)orig.ToObject();
                    order.HostName = originalOrder.HostName;
                    order.DepRunningNo = originalOrder.DepRunningNo;
                    order.RecordVersion = originalOrder.RecordVersion;
                    order.RecordCreated = originalOrder.RecordCreated;
                }

                #region Set load and ship captains
                if (order.ClientId != 0)
                {
                    if (order.ClientId != null)
                    {
                        var client = context.Clients.SingleOrDefault(c => order.ClientId == c.Id);
                        order.ClientRefNo = client.RefNo;
                        order.ClientName = client.Name;
                        order.ClientAddress1 = client.Address1;
                        order.ClientAddress2 = client.Address2;
                        order.ClientGroup = client.ClientGroup;
                        order.ClientGroupId = client.ClientGroupId;
                    }
                }

                if (order.ProjectId != 0)
                {
                    if (order.ProjectId != null)
                    {
                        var project = context.Projects.SingleOrDefault(p => order.ProjectId == p.Id);
                        order.ProjectRefNo = project.RefNo;
                        order.ProjectName = project.Name;
                    }

                }

                if (order.VehicleId != 0)
                {
                    if (order.VehicleId != null)
                    {
                        var vehicle = context.Vehicles.SingleOrDefault(v => order.VehicleId == v.Id);
                        order.VehicleRefNo = vehicle.RefNo;
                    }

                }

                // Every PUT with the finished status stamps FinishedDateTime with the current
                // time, so sending it twice moves the stamp to the time of the second call.
                if (order.Status == (int)OrderStatuses.FINISHED) //Completed
                {
                    order.FinishedDateTime = DateTime.Now;
                }
                #endregion

                // These flags are written as false on each update, whatever the client sent or the
                // stored row held, and the order is put in department 1.
                order.RecordEdited = DateTime.Now;
                order.RecordDeleted = false;
                order.AllFieldsRequired = false;
                order.Payment = false;
                order.PaymentCard = false;
                order.PaymentCheck = false;
                order.PrintPrice = false;
                order.PrintMedia = false;
                order.IncludeTransport = false;
                order.CashMachineUsed = false;
                order.Direction = false;
                order.BypassCashDrawerUpdate = false;
                order.Dfd = false;
                order.DepartmentId = 1;

                // Flags the order entry's creation time, version and key as not modified; the same
                // three flags are set again inside the try block below.
                context.Entry(order).Property(o => o.RecordCreated).IsModified = false;
                context.Entry(order).Property(o => o.RecordVersion).IsModified = false;
                context.Entry(order).Property(o => o.Id).IsModified = false;

                #region Adjust unit to application settings
                // The unit setting is read and parsed as in PostOrders.
                var dbunit = context.AppSettings.SingleOrDefault(a => a.Name == "AppDBUnit");
                int appUnit = Convert.ToInt32(dbunit.Value);

                // A posted line is updated only when its product exists and a stored line of this
                // order has the same Id. Other posted lines are skipped, so this action neither
                // adds nor removes lines.
                foreach (var ol in order.OrderLines)
                {
                    var item = context.Products.SingleOrDefault(p => ol.ProductId == p.Id);
                    var itemDb = originalLines.SingleOrDefault(o => o.Id == ol.Id);
                   
                    if (item != null && itemDb != null)
                    {
                        // Product data is refreshed from the product row, and discount and M3stk
                        // values are reset to zero.
                        ol.ProductCategory = item.Category;
                        ol.ProductName = item.Name;
                        ol.ProductRefNo = item.RefNo;
                        ol.ProductUnitPrice = item.UnitPrice;
                        ol.WheighingNo = 1;
                        ol.AdjustmentWeight = 0;
                        ol.BaseAmount = 0;
                        ol.Vatpercent = item.Vatpercent;
                        ol.DiscountType = 0;
                        ol.DiscountValue = 0;
                        ol.M3stk = 0;

                        // Bookkeeping and manual-entry fields come from the stored line.
                        // Vatpercent was set from the product above and is overwritten here, so
                        // the stored VAT percent is the one saved.
                        ol.AddProduct = itemDb.AddProduct;
                        ol.HostName = itemDb.HostName;
                        ol.IncludeProduct = itemDb.IncludeProduct;
                        ol.Vatpercent = itemDb.Vatpercent;
                        ol.IncludeTransport = itemDb.IncludeTransport;
                        ol.RecordCreated = itemDb.RecordCreated;
                        ol.RecordEdited = DateTime.Now;
                        ol.RecordVersion = itemDb.RecordVersion;
                        ol.DiscountCorrection = itemDb.DiscountCorrection;
                        ol.TypeOfWeighing = itemDb.TypeOfWeighing;
                        ol.TareUsed = itemDb.TareUsed;

                        ol.ManualS1 = itemDb.ManualS1;
                        ol.ManualS2 = itemDb.ManualS2;
                        ol.ManualUp = itemDb.ManualUp;
                        ol.RecordDeleted = itemDb.RecordDeleted;
                        ol.Id = itemDb.Id;

                        // Weights are converted under the same rule as in PostOrders.
                        if (appUnit != ol.UnitId)
                        {
                            if (ol.S1Weight != null)
                            {
                                ol.S1Weight = WeightToDefaultMU(ol.S1Weight, appUnit, ol.UnitId, yardid);
                            }

                            if (ol.S2Weight != null)
                            {
                                ol.S2Weight = WeightToDefaultMU(ol.S2Weight, appUnit, ol.UnitId, yardid);
                            }

                        }

                        // Update attaches the line in the Modified state, so the save below writes
                        // it.
                        context.OrderLines.Update(ol);
                    }

                }
                #endregion

                // A linked external order is updated only when its id is non-null and non-zero. It
                // is marked as having a ticket and takes the order's first and second weighing
                // times as its in and out times.
                if (order.ExternalOrderId != null)
                {
                    if (order.ExternalOrderId != 0)
                    {
                        var externalOrder = context.ExternalOrders.SingleOrDefault(e => e.Id == order.ExternalOrderId);
                        externalOrder.Processed = ExternalOrderStatus.HasTicket;
                        externalOrder.TimeIn = order.S1DateTime;
                        externalOrder.TimOut = order.S2DateTime;
                        context.ExternalOrders.Update(externalOrder);
                    }
                }
            
                // The order entry is set to Modified right before saving, so the order, its
                // updated lines and any external order are written in a single SaveChangesAsync
                // call.
                try
                {
                    context.Entry(order).Property(o => o.RecordCreated).IsModified = false;
                    context.Entry(order).Property(o => o.RecordVersion).IsModified = false;
                    context.Entry(order).Property(o => o.Id).IsModified = false;
                    context.Entry(order).State = EntityState.Modified;
                    await context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A concurrency failure for an order that no longer exists becomes 404; any
                    // other concurrency failure is rethrown to the caller.
                    if (!context.Orders.Any(e => e.Id == order.Id))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }

                // The updated ticket is read back in the same shape as after POST, including line
                // ids.
                var query = await context.Orders.Join(
                       context.OrderLines,
                       o => o.Id,
                       ol => ol.OrderId,
                       (o, ol) => new
                       {
                           OrderLines = ol,
                           Orders = o
                       }).Select(m => new
                       {
                           TicketId = m.Orders.Id,
                           m.Orders.RecordCreated,
                           m.Orders.Status,
                           TicketNumber = m.Orders.DepRunningNo,
                           m.Orders.ClientName,
                           m.Orders.ClientId,
                           DriverName = m.Orders.VehicleDriver,
                           LicensePlate = m.Orders.VehicleRegNo,
                           m.Orders.ProjectName,
                           m.Orders.ProjectId,
                           m.Orders.FinishedDateTime,
                           TicketDetails = new
                           {
                                m.OrderLines.Id,
                                m.OrderLines.ProductName,
                                TareWeight = m.OrderLines.S1Weight,
                                GrossWeight = m.OrderLines.S2Weight,
                                TareTme = m.OrderLines.S1DateTime,
                                GrossTime = m.OrderLines.S2DateTime
                            }
                       }).Where(m => m.TicketId == order.Id).ToListAsync();

                // PUT also answers 201, with the GET route location and the rows under query.
                return CreatedAtRoute("GetGalleraTickets", new { yardid }, new { query });
            }
                
        }
        #endregion

        #region helper functions

        /// <summary>
        /// Rescales a weight by the ratio of two units' BaseFactor values, reading both units from
        /// the yard's database through a context of its own. The result is the weight times the
        /// BaseFactor of the unit whose id is the third argument, divided by the BaseFactor of the
        /// unit whose id is the second. With factors 1000 and 1, for example, a weight of 2.5
        /// becomes 2500. Callers pass the AppDBUnit id second and the line's UnitId third.
        /// </summary>
        public static decimal? WeightToDefaultMU(decimal? weight, int dbUnit, int? appUnit, int yardid)
        {
            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                var fromUnit = context.Units.SingleOrDefault(du => du.Id == dbUnit);
                var toUnit = context.Units.SingleOrDefault(au => au.Id == appUnit);

                // If either unit id matches no row, including a null third argument, the weight is
                // returned unchanged.
                if (fromUnit == null || toUnit == null)
                {
                    return weight;
                }
                else
                {
                    // Arithmetic on a nullable decimal yields null when the weight is null.
                    return ((weight * toUnit.BaseFactor) / fromUnit.BaseFactor);
                }
            }


        }

        #endregion
    }
}
