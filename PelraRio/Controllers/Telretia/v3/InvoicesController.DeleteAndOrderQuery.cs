/*
 * Handles deleting an invoice (with optional refund of its payments), reporting the next invoice
 * number and a per-location database support check, and builds the order queries used to find
 * orders for invoicing. The delete and next-number endpoints authorize the caller for the
 * location, open a weighing-system context for that location, and refuse to run when
 * TargetDBSupported reports the database as unsupported. Both order-query builders start from
 * orders that are closed and weighed and not deleted, then narrow by invoice number, external
 * order, department, date window or grouping type. CreateInvoice turns one such order into an
 * unsaved invoice entity.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request.v3;
using PelraRio.APIModels.Response.General;
using PelraRio.Classes.Helpers;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;
using PelraRio.Security;

namespace PelraRio.Controllers.Telretia.v3
{
    public partial class InvoicesController : ControllerBase
    {
        /// <summary>
        /// Soft-deletes an invoice and unlinks its orders. When completed payments exist,
        /// refundAllPayments must be true, and the refunds run before the invoice is flagged.
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(204)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> DeleteInvoiceAsync([FromRoute] int locationId, [FromRoute] int id, [FromQuery] bool refundAllPayments, [FromQuery] bool demoMode)
        {
            var authRes = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

            using var w8Ctx = _ixdero.CreateW8Context(locationId);
            
            // A null support result compares as not equal to false, so only an explicit
            // IsSupported of false blocks the request.
            if (TargetDBSupported(w8Ctx)?.IsSupported == false)
                throw new NotSupportedException($"Target database does not support this version. Please use the `SupportCheck` endpoint for more details");
                
            var invoice = w8Ctx.Invoices.FirstOrDefault(invoice => invoice.Id == id);
            if (invoice is null)
                throw new EntityNotFoundException($"Unable to locate invoice by id {id}");

            // The permission check needs the loaded invoice, so a missing invoice reports
            // not-found before any permission error.
            if (authRes.HasObjectPermission(invoice, AuthTablePermissions.Delete, locationId) == false)
                throw new InsufficientPermissionsException();

            // Payments are read without change tracking, so nothing in this list is written back
            // by the SaveChangesAsync below.
            var payments = invoice.GetPaymentsQuery(w8Ctx).AsNoTracking();
            
            // Count() and the ToList() below each run their own query against the database.
            if (payments.Count() > 0)
            {
                var paymentsList = payments.ToList();
                // Only payment details in the "Complete" state count toward the balance. For
                // example, details of 50 Complete and 20 Pending give a balance of 50, which
                // blocks deletion unless refunds are requested.
                decimal balance = paymentsList.SelectMany(p => p.PaymentDetails).Where(p => p.State == "Complete").Sum(p => p.Amount);

                // A balance of zero or less lets deletion go ahead without refunds, even though
                // payment records exist.
                if (balance > 0 && !refundAllPayments)
                    return BadRequest(new ErrorResultView("Refunds Required", "Invoice has a payment balance, invoice must be refunded before deletion", null));

                // Refunds run whenever the flag is set and payments exist, even if the completed
                // balance is zero.
                if (refundAllPayments)
                {
                    // Demo mode is restricted to employee sessions, and only when refunds are
                    // requested. Otherwise the demoMode flag has no effect.
                    if (demoMode && !authRes.IsTelretiaEmployee)
                        throw new InsufficientPermissionsException("Current session does not have permissions to utilize demo mode");
                    
                    await RefundAllPaymentsAsync(invoice, authRes, demoMode, w8Ctx);
                }
            }
            
            // The invoice row is kept and only flagged. The tracked change is written by
            // SaveChangesAsync below.
            invoice.RecordDeleted = true;

            // Runs immediately as its own parameterized command, before the deleted flag is saved.
            // Clearing InvoiceNumber makes these orders match the "not invoiced" filters in
            // BuildOrderQuery again.
            await w8Ctx.Database.ExecuteSqlInterpolatedAsync($"UPDATE [Orders] SET InvoiceNumber = NULL WHERE InvoiceNumber = {invoice.InvoiceNumber}");
            await w8Ctx.SaveChangesAsync();
            
            return NoContent();
        }

        /// <summary>
        /// Returns the number that GetNextInvoiceNumber computes for this location, wrapped in
        /// Response3.
        /// </summary>
        [HttpGet("NextInvoiceNumber")]
        [ProducesResponseType(200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public IActionResult GetNextInvoiceNo([FromRoute] int locationId)
        {
            var authRes = _ixdero.AuthSvc.Authorize(Request, locationId, true);

            long invoiceNumber = 1;
            using var w8Ctx = _ixdero.CreateW8Context(locationId);
            
            if (TargetDBSupported(w8Ctx)?.IsSupported == false)
                throw new NotSupportedException($"Target database does not support this version. Please use the `SupportCheck` endpoint for more details");
            
            invoiceNumber = GetNextInvoiceNumber(w8Ctx);

            var result = new Response3<long>(invoiceNumber);
            
            return Ok(result);
        }

        /// <summary>
        /// Looks up the location in the main context, with no AuthSvc call. It returns the
        /// TargetDBSupported result as is, which other endpoints use to reject unsupported
        /// databases.
        /// </summary>
        [HttpGet("SupportCheck")]
        [ProducesResponseType(typeof(SupportCheckView),200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public IActionResult SupportCheck([FromRoute] int locationId)
        {
            var location = _ixdero.DbContext.IW8Locations.Find(locationId);
            if (location is null)
                throw new EntityNotFoundException($"Requested location does not exist");
            
            using var w8Ctx = _ixdero.CreateW8Context(location);
            
            return Ok(TargetDBSupported(w8Ctx));
        }

        /// <summary>
        /// Search query. A non-empty invoiceNumber returns at once and skips the unpaid,
        /// uninvoiced, type and date filters. Otherwise both dates are required, and the type picks
        /// the filter: Quote uses external orders whose RecordType is "5", Contract uses all other
        /// external orders, and any other type filters by department and the order's own dates.
        /// </summary>
        private IQueryable<Orders> BuildOrderQuery(WeighingSystemContext w8Ctx, InvoiceTypes type, int? departmentId, DateTime? fromDate, DateTime? toDate, string invoiceNumber)
        {
            var orders = w8Ctx.Orders.AsSplitQuery()
                .Include(order => order.OrderLines)
                .Include(order => order.Project)
                .Include(order => order.Zone)
                .Where(order => order.RecordDeleted == false && order.Status == (int)OrderStatuses.ClosedAndWeighed);

            if (string.IsNullOrEmpty(invoiceNumber) == false)
                return orders.Where(order => order.InvoiceNumber == invoiceNumber);
            
            if (!fromDate.HasValue || !toDate.HasValue)
                throw new InvalidInputException(
                    "Must specify FromDate and ToDate when searching orders that have not been invoiced");
            
            // Only query orders which haven't been paid for and have not been invoiced
            orders = orders.Where(order => (order.Payment == null || order.Payment == false) &&
                                  (order.PaymentCard == null || order.PaymentCard == false) &&
                                  (order.PaymentCheck == null || order.PaymentCheck == false) &&
                                  string.IsNullOrEmpty(order.InvoiceNumber));

            if (type == InvoiceTypes.Quote)
            {
                // External order ids are filtered by their RecordCreated within the window,
                // excluding three statuses. They are then materialized so that Contains can be
                // sent as a list of ids in the order query.
                var quoteExOrderIds = w8Ctx.ExternalOrders
                    .Where(exorder => exorder.RecordCreated >= fromDate && exorder.RecordCreated <= toDate &&
                                      exorder.RecordDeleted != true && 
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.AwaitingConfirmation &&
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.RejectedNoNotification &&
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.Initialized &&
                                      exorder.RecordType == "5")
                    .Select(exorder => exorder.Id).ToList();

                orders = orders.Include(order => order.ExternalOrder)
                    .Where(order => order.ExternalOrderId.HasValue && quoteExOrderIds.Contains(order.ExternalOrderId.Value));
            }
            else if (type == InvoiceTypes.Contract)
            {
                var externalOrderIds = w8Ctx.ExternalOrders
                    .Where(exorder => exorder.RecordCreated >= fromDate && exorder.RecordCreated <= toDate &&
                                      exorder.RecordDeleted != true &&  
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.AwaitingConfirmation &&
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.RejectedNoNotification &&
                                      (ExternalOrderStatuses)exorder.Processed != ExternalOrderStatuses.Initialized &&
                                      exorder.RecordType != "5")
                    .Select(exorder => exorder.Id).ToList();
                
                orders = orders.Include(order => order.ExternalOrder)
                    .Where(order => order.ExternalOrderId.HasValue && externalOrderIds.Contains(order.ExternalOrderId.Value));
            }
            else
            {
                // DepartmentId is required only on this branch. Quote and Contract ignore it.
                if (!departmentId.HasValue)
                    throw new InvalidInputException("DepartmentID not specified");

                orders = orders.Where(order => order.DepartmentId == departmentId.Value);
                
                // The effective date is DeliveryDate if set, else FinishedDateTime, else the later
                // of S1DateTime and S2DateTime. For example, with no delivery or finish time, S1
                // at 10:00 and S2 at 12:00, S2 is used. With S2 null, S1 is used. Both bounds are
                // inclusive.
                orders = orders.Where(ticket =>
                    ticket.DeliveryDate.HasValue
                        ? ticket.DeliveryDate >= fromDate
                        : ticket.FinishedDateTime.HasValue
                            ? ticket.FinishedDateTime >= fromDate
                            : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
                                ? ticket.S1DateTime >= fromDate
                                : ticket.S2DateTime >= fromDate);

                orders = orders.Where(ticket =>
                    ticket.DeliveryDate.HasValue
                        ? ticket.DeliveryDate <= toDate
                        : ticket.FinishedDateTime.HasValue
                            ? ticket.FinishedDateTime <= toDate
                            : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
                                ? ticket.S1DateTime <= toDate
                                : ticket.S2DateTime <= toDate);
            }

            return orders;
        }
        
        /// <summary>
        /// Creation query. The unpaid and uninvoiced filters apply on every path. Non-empty
        /// OrderIds take priority, then ExternalOrderIds, and each returns before the department,
        /// date and type filters. Otherwise orders are narrowed by department and the
        /// effective-date window, and request.Type decides the final filter.
        /// </summary>
        private IQueryable<Orders> BuildOrderQuery(WeighingSystemContext w8Ctx, CreateInvoiceRequest request)
        {
            var orders = w8Ctx.Orders.AsSplitQuery()
                .Include(order => order.OrderLines)
                .Include(order => order.Project)
                .Include(order => order.Zone)
                .Where(order => order.RecordDeleted == false && order.Status == (int)OrderStatuses.ClosedAndWeighed &&
                                // Only query orders which haven't been paid for and have not been invoiced
                                (order.Payment == null || order.Payment == false) &&
                                (order.PaymentCheck == null || order.PaymentCheck == false) &&
                                (order.PaymentCard == null || order.PaymentCard == false) &&
                                string.IsNullOrEmpty(order.InvoiceNumber));

            if (request.OrderIds.IsNullOrEmpty() == false)
                return orders.Where(order => request.OrderIds.Contains(order.Id));

            if (request.ExternalOrderIds.IsNullOrEmpty() == false)
                return orders.Include(order => order.ExternalOrder)
                    .Where(order => order.ExternalOrderId.HasValue && request.ExternalOrderIds.Contains(order.ExternalOrderId.Value));

            orders = orders.Where(order => order.DepartmentId == request.DepartmentId);
            
            // Same effective-date rule as the search overload: delivery date, then finish time,
            // then the later of S1 and S2, with inclusive bounds.
            orders = orders.Where(ticket =>
                ticket.DeliveryDate.HasValue
                    ? ticket.DeliveryDate >= request.FromDate
                    : ticket.FinishedDateTime.HasValue
                        ? ticket.FinishedDateTime >= request.FromDate
                        : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
                            ? ticket.S1DateTime >= request.FromDate
                            : ticket.S2DateTime >= request.FromDate);

            orders = orders.Where(ticket =>
                ticket.DeliveryDate.HasValue
                    ? ticket.DeliveryDate <= request.ToDate
                    : ticket.FinishedDateTime.HasValue
                        ? ticket.FinishedDateTime <= request.ToDate
                        : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
                            ? ticket.S1DateTime <= request.ToDate
                            : ticket.S2DateTime <= request.ToDate);
            
            // Each grouping type needs its matching id list, and an empty or null list raises
            // InvalidInputException. An unrecognised type also throws rather than returning the
            // unfiltered query.
            switch (request.Type)
            {
                case InvoiceTypes.Ticket:
                    if (request.OrderIds.IsNullOrEmpty())
                        throw new InvalidInputException("OrderIds must be provided to generate invoices grouped by Ticket");
                    return orders.Where(order => request.OrderIds.Contains(order.Id));
                case InvoiceTypes.Client:
                    if (request.ClientIds.IsNullOrEmpty())
                        throw new InvalidInputException("ClientIds must be provided to generate invoices grouped by Client");
                    // Orders with no ClientId never match, even when ClientIds is supplied.
                    return orders.Where(order => order.ClientId.HasValue && request.ClientIds.Contains(order.ClientId.Value));
                case InvoiceTypes.Project:
                    if (request.ProjectIds.IsNullOrEmpty())
                        throw new InvalidInputException("ProjectIds must be provided to generate invoices grouped by Project");
                    return orders.Where(order => order.ProjectId.HasValue && request.ProjectIds.Contains(order.ProjectId.Value));
                case InvoiceTypes.ProjectPO:
                    if (request.PONumbers.IsNullOrEmpty())
                        throw new InvalidInputException("PONumbers must be provided to generate invoices grouped by ProjectPO");
                    
                    // PO numbers are matched against the project's Address2. Orders with no
                    // project or a blank Address2 are excluded, and CreateInvoice copies the same
                    // value into ProjectPO.
                    return orders.Where(order => 
                        order.ProjectId.HasValue && 
                        string.IsNullOrEmpty(order.Project.Address2) == false && request.PONumbers.Contains(order.Project.Address2));
                default:
                    throw new InvalidInputException($"Invoice type {request.Type} is unknown");
            }
        }
        
        /// <summary>
        /// Builds one unsaved invoice for a single order. The amount comes from
        /// InvoiceHelper.TotalInvoice over a one-element list, and the dates and remarks come from
        /// the request. The entity is not added to the context here, so the caller must add and
        /// save it.
        /// </summary>
        private Invoices CreateInvoice(CreateInvoiceRequest request, Orders order, long invoiceNumber, int refNo, PriceCalculationSettings priceSettings)
        {
            var invoice = new Invoices
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = refNo,
                Status = "Unpaid",
                ClientName = order.ClientName,
                ClientId = order.ClientId,
                ProjectId = order.ProjectId,
                ProjectName = order.ProjectName,
                ProjectPO = order.ProjectAddress2,
                InvoiceNumber = invoiceNumber.ToString(),
                Type = request.Type,
                InvoiceAmount = InvoiceHelper.TotalInvoice(new List<Orders>() { order }, priceSettings),
                InvoiceDate = request.InvoiceDate,
                ToDate = request.ToDate,
                FromDate = request.FromDate,
                DueDate = request.DueDate,
                CompletedDate = default,
                Remarks = request.Remarks
            };
            // Passes a one-element array holding the enum's default value.
            invoice.SetPaymentType(new PaymentTypes[1]);
            return invoice;
        }
    }
}
