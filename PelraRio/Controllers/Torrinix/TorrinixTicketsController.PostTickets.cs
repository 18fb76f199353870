/*
 * Creates a weighing ticket (an order with its lines) in the database chosen by the yard id, and
 * then returns how the saved ticket looks. Referenced client, project, haulier, vehicle and
 * product records are loaded from that yard's database, and their names, reference numbers and
 * addresses are copied onto the incoming order and its lines. The order gets the next running
 * number for department 1 and is saved in a single SaveChangesAsync call. It is then read back
 * joined to its lines and projected into one row per line, with net weight and price worked out in
 * the query.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using PelraRio.API_Models;
using PelraRio.Common;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq.Expressions;
using System.Net;
using System.Security.Claims;

namespace PelraRio.Controllers.Torrinix
{
    public partial class TorrinixTicketsController : Controller
    {
        /// <summary>
        /// The route name here is the one that CreatedAtRoute uses at the end of this method.
        /// </summary>
        [HttpPost(Name = "GetTickets"), ProducesResponseType(typeof(List<TicketModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> PostTickets(Orders orders, int yardid)
        {
            // Model-binding validation errors are returned to the caller before any database is
            // opened.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Zero is rejected because the yard id picks which database context is opened.
            if (yardid == 0)
                return BadRequest();

            // The context is disposed when this block ends, including on every early BadRequest
            // return.
            using (var context = new DBAccess().GetContext(yardid))
            {
                // A ClientId of 0 or null skips the lookup. Any other id must match a client, or
                // the request fails with 400 and nothing is saved. SingleOrDefault throws if more
                // than one row matches.
                if (orders.ClientId != 0)
                    if (orders.ClientId != null)
                    {
                        var client = context.Clients.SingleOrDefault(c => (Int32?)c.Id == orders.ClientId);
                        if (client == null) return BadRequest();

                        orders.ClientRefNo = client.RefNo;
                        orders.ClientName = client.Name;
                        orders.ClientAddress1 = client.Address1;
                        orders.ClientAddress2 = client.Address2;
                        orders.ClientGroup = client.ClientGroup;
                        orders.ClientGroupId = client.ClientGroupId;
                    }
                // Same rule as for the client: 0 or null skips the lookup, and an unknown id
                // returns 400.
                if (orders.ProjectId != 0)
                    if (orders.ProjectId != null)
                    {
                        var project = context.Projects.SingleOrDefault(p => (Int32?)p.Id == orders.ProjectId);
                        if (project == null) return BadRequest();

                        orders.ProjectRefNo = project.RefNo;
                        orders.ProjectName = project.Name;

                    }
                // The haulier is looked up in the Clients table, so a haulier id must be a client
                // id.
                if (orders.HaulierId != 0)
                    if (orders.HaulierId != null)
                    {
                        var haul = context.Clients.SingleOrDefault(c => (Int32?)c.Id == orders.HaulierId);
                        if (haul == null) return BadRequest();

                        orders.HaulerAddress1 = haul.Address1;
                        orders.HaulerName = haul.Name;

                    }
                // Only the vehicle reference number is copied. Registration and driver stay as the
                // caller sent them.
                if (orders.VehicleId != 0)
                    if (orders.VehicleId != null)
                    {
                        var vehicle = context.Vehicles.SingleOrDefault(v => (Int32?)v.Id == orders.VehicleId);
                        if (vehicle == null) return BadRequest();

                        orders.VehicleRefNo = vehicle.RefNo;
                    }

                // Every line must name an existing product. One missing product aborts the whole
                // request before saving. A unit price or adjustment weight sent by the caller is
                // kept, and otherwise the product price and 0 are used.
                foreach (var ol in orders.OrderLines)
                {
                    var product = context.Products.SingleOrDefault(p => ol.ProductId == p.Id);
                    if (product == null) return BadRequest();

                    ol.ProductCategory = product.Category;
                    ol.ProductName = product.Name;
                    ol.ProductRefNo = product.RefNo;
                    ol.ProductUnitPrice = ol.ProductUnitPrice ?? product.UnitPrice;
                    ol.WheighingNo = 1;
                    ol.AdjustmentWeight = ol.AdjustmentWeight ?? 0;
                    ol.BaseAmount = 0;
                    ol.Vatpercent = product.Vatpercent;
                    ol.UnitId = product.UnitId;
                }
                // Takes the highest DepRunningNo among department 1 orders, or 0 if there are
                // none. For example, if the highest is 41, the new ticket becomes 42.
                var depRunningNo = context.Orders.OrderByDescending(o => o.DepRunningNo).Where(o => o.DepartmentId == 1).FirstOrDefault()?.DepRunningNo ?? 0;

                orders.DepRunningNo = depRunningNo + 1;
                orders.RecordCreated = DateTime.Now;
                orders.RecordEdited = DateTime.Now;
                orders.DepartmentId = 1;
                // Saving creates the order row, and orders.Id then holds the key that the query
                // below filters on.
                context.Orders.Add(orders);
                await context.SaveChangesAsync();

                // The inner join produces one row per order line, so an order saved without lines
                // comes back as an empty list. Dates are formatted as text with a literal Z suffix
                // and are not converted. Net weight is |S2 − S1 − adjustment|: 1200 − 400 − 50
                // gives 750. With a unit price of 2 and VAT of 20, no discount gives 750 × 2 × 1.2
                // = 1800. A discount of 10 gives (1500 − 150) × 1.2 = 1620.
                var NewOrders = await context.Orders.Join(context.OrderLines, o => o.Id, ol => ol.OrderId, (o, ol) => new { OrderLines = ol, Orders = o })
                    .Select(m => new
                    {
                        TicketId = m.Orders.Id,
                        m.Orders.RecordCreated,
                        m.Orders.RecordEdited,
                        m.Orders.Status,
                        TicketNumber = m.Orders.DepRunningNo,
                        m.Orders.ClientName,
                        m.Orders.ClientId,
                        HaulerName = m.Orders.HaulerName,
                        HaulerId = m.Orders.HaulierId,
                        DriverName = m.Orders.VehicleDriver,
                        LicensePlate = m.Orders.VehicleRegNo,
                        m.Orders.ProjectName,
                        m.Orders.ProjectId,
                        Finished = m.Orders.FinishedDateTime == null ? null : m.Orders.FinishedDateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                        DeliveryDate = m.Orders.DeliveryDate == null ? null : m.Orders.DeliveryDate.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                        Notes = m.Orders.Notes,
                        FileName = "Ticket_" + m.Orders.Id + ".pdf",
                        TicketDetails = new
                        {
                            m.OrderLines.Id,
                            m.OrderLines.ProductId,
                            m.OrderLines.ProductName,
                            m.OrderLines.ProductUnitPrice,
                            m.OrderLines.DiscountValue,
                            TareWeight = m.OrderLines.S1Weight,
                            GrossWeight = m.OrderLines.S2Weight,
                            Correction = m.OrderLines.AdjustmentWeight,
                            TareTme = m.OrderLines.S1DateTime == null ? null : m.OrderLines.S1DateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                            GrossTime = m.OrderLines.S2DateTime == null ? null : m.OrderLines.S2DateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                            WeightUnit = m.OrderLines.Unit.Symbol,
                            NetWeight = Math.Abs(Convert.ToDecimal(m.OrderLines.S2Weight - m.OrderLines.S1Weight - m.OrderLines.AdjustmentWeight)),
                            NetPrice = m.OrderLines.DiscountValue == 0
                                ? Math.Abs(Convert.ToDecimal(m.OrderLines.S2Weight - m.OrderLines.S1Weight - m.OrderLines.AdjustmentWeight)) * m.OrderLines.ProductUnitPrice * (1 + m.OrderLines.Vatpercent / 100)
                                : (Math.Abs(Convert.ToDecimal(m.OrderLines.S2Weight - m.OrderLines.S1Weight - m.OrderLines.AdjustmentWeight)) * m.OrderLines.ProductUnitPrice
                                  - Math.Abs(Convert.ToDecimal(m.OrderLines.S2Weight - m.OrderLines.S1Weight - m.OrderLines.AdjustmentWeight)) * m.OrderLines.ProductUnitPrice / 100 * m.OrderLines.DiscountValue) * (1 + m.OrderLines.Vatpercent / 100),
                        }
                    })
                    .Where(m => m.TicketId == orders.Id)
                    .ToListAsync();
                // Responds with 201 Created for the GetTickets route, passing an object that wraps
                // the projected rows as the route values.
                return CreatedAtRoute("GetTickets", new { NewOrders });
            }
        }

    }
}
