/*
 * Updates one weighing order (ticket) and its existing order lines in the database chosen by the
 * yard id, then returns the saved ticket rows. Stored values from the current database row
 * overwrite server-owned fields, and linked client, project, haulier and vehicle records fill the
 * denormalised name and reference fields. Each incoming line is merged with its stored counterpart
 * before being marked for update. After saving, a join of orders and lines builds one result row
 * per line, with net weight and price computed in the query.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Torrinix
{
    public partial class TorrinixTicketsController : Controller
    {
        /// <summary>
        /// Handles PUT with an integer yard id in the route and the order as the JSON body; a yard
        /// id of 0 is rejected with 400 before any database work.
        /// </summary>
        [HttpPut("{yardid:int}")]
        public async Task<IActionResult> Update(int yardid, [FromBody] Orders order)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);
            if (yardid == 0) return BadRequest();
            // The yard id selects which database the context connects to, and the using block
            // disposes it when the request ends.
            using (var ctx = new DBAccess().GetContext(yardid))
            {
                // Save/Restore entries for concurrency checks
                var GetOrginal = ctx.Orders.Entry(order).GetDatabaseValues();
                Orders ord = null;
                // The stored lines are read without tracking, so the incoming line objects with
                // the same keys can be attached by Update later without clashing with tracked
                // instances.
                var dbOrderLines = ctx.OrderLines.AsNoTracking().Where(o2 => o2.OrderId == order.Id).ToList();
                if (GetOrginal != null)
                {
                    // Host name, running number, record version and creation time are taken from
                    // the stored row, so whatever the client sent for them is replaced.
                    ord = ((Orders)GetOrginal.ToObject());
                    order.HostName = ord.HostName;
                    order.DepRunningNo = ord.DepRunningNo;
                    order.RecordVersion = ord.RecordVersion;
                    order.RecordCreated = ord.RecordCreated;
                }

                //ClientID
                if (order.ClientId != 0 && order.ClientId != null)
                {
                    var getClient = ctx.Clients.SingleOrDefault(c => c.Id == order.ClientId);
                    if (getClient == null) return BadRequest();
                    order.ClientRefNo = getClient.RefNo;
                    order.ClientName = getClient.Name;
                    order.ClientAddress1 = getClient.Address1;
                    order.ClientAddress2 = getClient.Address2;
                    order.ClientGroup = getClient.ClientGroup;
                    order.ClientGroupId = getClient.ClientGroupId;
                }

                //ProjectId
                if (order.ProjectId != 0 && order.ProjectId != null)
                {
                    var getProject = ctx.Projects.SingleOrDefault(p => p.Id == order.ProjectId);
                    if (getProject == null) return BadRequest();
                    order.ProjectRefNo = getProject.RefNo;
                    order.ProjectName = getProject.Name;
                }

                //Haulder
                if (order.HaulierId != 0 && order.HaulierId != null)
                {
                    // The haulier is looked up in the Clients table, not a separate haulier table.
                    var getClientHaulier = ctx.Clients.SingleOrDefault(c => c.Id == order.HaulierId);
                    if (getClientHaulier == null) return BadRequest();
                    order.HaulerAddress1 = getClientHaulier.Address1;
                    order.HaulerName = getClientHaulier.Name;
                }

                //Vehicle
                if (order.VehicleId != 0 && order.VehicleId != null)
                {
                    var getVehicle = ctx.Vehicles.SingleOrDefault(v => v.Id == order.VehicleId);
                    if (getVehicle == null) return BadRequest();
                    order.VehicleRefNo = getVehicle.RefNo;
                }

                // FinishedDateTime is reset to the local server time on every update that sends
                // FINISHED, even if the order was already finished.
                if (order.Status == (int)OrderStatuses.FINISHED)
                {
                    order.FinishedDateTime = DateTime.Now;
                }

                // These flags and the department id are fixed here, so any values the client sends
                // for them are ignored.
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
                ctx.Entry(order).Property(o => o.RecordCreated).IsModified = false;
                ctx.Entry(order).Property(o => o.RecordVersion).IsModified = false;
                ctx.Entry(order).Property(o => o.Id).IsModified = false;

                foreach (var ol in order.OrderLines)
                {
                    var getProduct = ctx.Products.SingleOrDefault(p => ol.ProductId == p.Id);
                    var item = dbOrderLines.SingleOrDefault(o => o.Id == ol.Id);
                    // Lines whose product is unknown, or whose Id is not among the stored lines of
                    // this order, are not passed to Update here.
                    if (getProduct != null && item != null)
                    {
                        ol.ProductCategory = getProduct.Category;
                        ol.ProductName = getProduct.Name;
                        ol.ProductRefNo = getProduct.RefNo;
                        // A null price from the client keeps the stored price; for example null
                        // sent with 12.50 stored saves 12.50, while 14.00 sent saves 14.00.
                        ol.ProductUnitPrice = ol.ProductUnitPrice == null ? item.ProductUnitPrice : ol.ProductUnitPrice;
                        ol.WheighingNo = 1;
                        ol.AdjustmentWeight = ol.AdjustmentWeight == null ? item.AdjustmentWeight : ol.AdjustmentWeight;
                        ol.BaseAmount = default(decimal);
                        // This product VAT rate is overwritten a few lines below by the stored
                        // line's rate, so the stored rate is the one saved.
                        ol.Vatpercent = getProduct.Vatpercent;
                        ol.UnitId = getProduct.UnitId;
                        ol.DiscountType = 0;
                        ol.DiscountValue = ol.DiscountValue == null ? item.DiscountValue : ol.DiscountValue;
                        ol.M3stk = default(decimal);

                        // These fields come only from the stored line, so the client cannot change
                        // them through this endpoint.
                        ol.AddProduct = item.AddProduct;
                        ol.HostName = item.HostName;
                        ol.IncludeProduct = item.IncludeProduct;
                        ol.Vatpercent = item.Vatpercent;
                        ol.IncludeTransport = item.IncludeTransport;
                        ol.RecordCreated = item.RecordCreated;
                        ol.RecordEdited = DateTime.Now;
                        ol.RecordVersion = item.RecordVersion;
                        ol.DiscountCorrection = item.DiscountCorrection;
                        ol.TypeOfWeighing = item.TypeOfWeighing;
                        ol.TareUsed = item.TareUsed;
                        ol.ManualS1 = item.ManualS1;
                        ol.ManualS2 = item.ManualS2;
                        ol.ManualUp = item.ManualUp;
                        ol.RecordDeleted = item.RecordDeleted;
                        ol.Id = item.Id;
                        // Marks the merged line as modified; it is written by the same
                        // SaveChangesAsync as the order.
                        ctx.OrderLines.Update(ol);
                    }
                }

                try
                {
                    ctx.Entry(order).Property(o => o.RecordCreated).IsModified = false;
                    ctx.Entry(order).Property(o => o.RecordVersion).IsModified = false;
                    ctx.Entry(order).Property(o => o.Id).IsModified = false;
                    // Marking the order Modified makes SaveChangesAsync issue an update for it.
                    ctx.Entry(order).State = EntityState.Modified;
                    await ctx.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // If the order no longer exists the client gets 404; any other concurrency
                    // failure is rethrown.
                    if (!ctx.Orders.Any(e => e.Id == order.Id)) return NotFound();
                    throw;
                }

                // The inner join gives one element per order line with the order fields repeated
                // in each, and an order without lines yields an empty list.
                var data = await (from ol in ctx.OrderLines
                            join o in ctx.Orders on ol.OrderId equals o.Id 
                            where o.Id == order.Id
                            select new
                            {
                                // Date fields are formatted as text with milliseconds and a
                                // literal Z appended to the server's stored value.
                                TicketId = o.Id,
                                RecordCreated = o.RecordCreated,
                                RecordEdited = o.RecordEdited,
                                Status = o.Status,
                                TicketNumber = o.DepRunningNo,
                                ClientName = o.ClientName,
                                ClientId = o.ClientId,
                                HaulerName = o.HaulerName,
                                HaulerId = o.HaulierId,
                                DriverName = o.VehicleDriver,
                                LicensePlate = o.VehicleRegNo,
                                ProjectName = o.ProjectName,
                                ProjectId = o.ProjectId,
                                Finished = o.FinishedDateTime != null ? o.FinishedDateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : null,
                                DeliveryDate = o.DeliveryDate != null ? o.DeliveryDate.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : null,
                                Notes = o.Notes,
                                FileName = "Ticket_" + o.Id + ".pdf",
                                TicketDetails = new
                                {
                                    Id = ol.Id,
                                    ProductId = ol.ProductId,
                                    ProductName = ol.ProductName,
                                    ProductUnitPrice = ol.ProductUnitPrice,
                                    DiscountValue = ol.DiscountValue,
                                    TareWeight = ol.S1Weight,
                                    GrossWeight = ol.S2Weight,
                                    Correction = ol.AdjustmentWeight,
                                    TareTme = ol.S1DateTime != null ? ol.S1DateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : null,
                                    GrossTime = ol.S2DateTime != null ? ol.S2DateTime.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : null,
                                    WeightUnit = ol.Unit.Symbol,
                                    NetWeight = Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight)),
                                    NetPrice = ol.DiscountValue == 0
                                        ? Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight)) * ol.ProductUnitPrice * (1 + ol.Vatpercent / 100)
                                        : (Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight)) * ol.ProductUnitPrice -
                                            Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight)) * ol.ProductUnitPrice / 100 * ol.DiscountValue) * (1 + ol.Vatpercent / 100)
                                }
                            }).ToListAsync();

                // Responds with 201, a Location built from the GetTickets route, and a body
                // holding the list under data. NetWeight is the absolute value of gross minus tare
                // minus correction: gross 12000, tare 4000, correction 200 gives 7800. NetPrice
                // treats DiscountValue as a percentage: 7800 at 0.05 gives 390, a discount of 10
                // removes 39 to leave 351, and that is multiplied by one plus Vatpercent over 100.
                return CreatedAtRoute("GetTickets", new { data });
            }
        }
    }
}
