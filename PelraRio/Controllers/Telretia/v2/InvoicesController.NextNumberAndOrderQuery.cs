/*
 * Serves two per-yard endpoints plus the private helpers that the invoice listing and creation
 * flows use. Each public action opens its own weighing-system context for the yard and disposes it
 * when the using block ends. The two order-query builders start from closed, weighed, non-deleted
 * orders with lines, project and zone loaded through split queries. They then narrow the query by
 * invoice number, external orders, ids, department or a date window, and return it without
 * executing it. The invoice builders turn one order, or one group of orders, into a new Invoices
 * entity whose number comes from GetNextInvoiceNumber.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response.General;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Enums;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Controllers.Telretia.v2
{
    public partial class InvoicesController : ControllerBase
    {
        #region Public API
        #region Get
        #region GetNextW8InvoiceNumber

        /// <summary>
        /// Gets the next available InvoiceNumber in the provided yard
        /// </summary>
        /// <param name="yardId">The unique identifier for the iWeigh8 location</param>
        /// <returns></returns>
        /// <remarks>
        /// Supported in iWeigh8 database versions: 5.5.15 (Rev 8668+) and above
        /// </remarks>
        [HttpGet("NextInvoiceNumber")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status401Unauthorized)]
        public IActionResult GetNextInvoiceNo([FromRoute]int yardId)
        {
            // Authorization is checked against the request and yard before the yard's
            // weighing-system database is opened.
            _authSvc.Authorize(Request, yardId, true);

            long nextInv = 1;
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId))
            {
                // With no last-used value, GetNextInvoiceNumber skips its quick probe and goes
                // straight to the table-wide maximum, so the initial 1 above is always replaced.
                nextInv = GetNextInvoiceNumber(w8Ctx, lastUsed: null);
            }

            return Ok(new { NextInvoiceNumber = nextInv });
        }

        #endregion
        #region SupportCheck

        /// <summary>
        /// Checks if this invoice controller exists in the target database
        /// </summary>
        /// <param name="yardId">The unique identifier for the iWeigh8 location</param>
        /// <returns></returns>
        /// <remarks>
        /// Supported in iWeigh8 database versions: 5.5.2 (Rev 8356+), 5.5.3 (Rev 8456+) and above
        /// </remarks>
        [HttpGet("SupportCheck")]
        [ProducesResponseType(typeof(SupportCheckView), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), StatusCodes.Status404NotFound)]
        public IActionResult SupportCheck([FromRoute]int yardId)
        {
            // The yard is looked up in the settings context first, so an unknown id raises
            // EntityNotFoundException before any weighing-system context is created for it.
            var loc = _iw8Ctx.IW8Locations.Find(yardId);
            if (loc == null)
            {
                throw new EntityNotFoundException("Requested location does not exist");
            }

            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId))
            {
                // The support result is computed while the context is open; returning from inside
                // the using still disposes the context afterwards.
                return Ok(TargetDBSupported(w8Ctx));
            }
        }

        #endregion
        #endregion
        #endregion
        #region Private Methods

        /// <summary>
        /// Builds the search query. A given invoice number short-circuits everything else, and
        /// type, department and dates are then ignored. Otherwise both dates are required, and only
        /// unpaid, uninvoiced orders are kept. Quote and Box narrow through external orders, and
        /// every other type narrows by department and a date window.
        /// </summary>
        private IQueryable<Orders> BuildOrderQuery(WeighingSystemContext w8Ctx, InvoiceTypes type, int? departmentId, DateTime? fromDate, DateTime? toDate, string invoiceNumber)
        {
            IQueryable<Orders> ordersQry = w8Ctx.Orders.Include(order => order.OrderLines)
                                                        .Include(order => order.Project)
                                                        .Include(order => order.Zone)
                                                        .AsSplitQuery()
                                                        .Where(order => order.RecordDeleted == false
                                                                        && order.Status == (int)OrderStatuses.ClosedAndWeighed);

            // This path returns already-invoiced orders that match the number exactly, because the
            // unpaid and uninvoiced filter below is never applied.
            if (!String.IsNullOrEmpty(invoiceNumber))
            {
                return ordersQry.Where(order => order.InvoiceNumber == invoiceNumber);
            }

            // The dates are validated only after the invoice-number shortcut, so a number-only
            // search needs no dates.
            if (fromDate.HasValue == false || toDate.HasValue == false)
            {
                throw new InvalidInputException("Must specify FromDate and ToDate when searching orders that have not been invoiced");
            }

            // A null payment flag counts the same as false. An order is excluded if any of its
            // cash, card or check flags is true, or if it already has an invoice number.
            ordersQry = ordersQry.Where(order => (order.Payment == null || order.Payment == false)
                                                 && (order.PaymentCard == null || order.PaymentCard == false) 
                                                 && (order.PaymentCheck == null || order.PaymentCheck == false) 
                                                 && String.IsNullOrEmpty(order.InvoiceNumber));

            if (type == InvoiceTypes.Quote)
            {
                // Quote external orders must have been created within the inclusive window, must
                // not be deleted, must not be expired, cancelled or active, and must have
                // RecordType "5". Their ids are loaded into memory with ToList and then used as a
                // Contains filter on the orders query.
                var quoteExOrderIds = w8Ctx.ExternalOrders.Where(exorder => exorder.RecordCreated >= fromDate 
                                                                               && exorder.RecordCreated <= toDate 
                                                                               && exorder.RecordDeleted != true
                                                                               && (int)exorder.Processed != (int)ExternalOrderStatuses.Expired
                                                                               && (int)exorder.Processed != (int)ExternalOrderStatuses.Cancelled
                                                                               && (int)exorder.Processed != (int)ExternalOrderStatuses.Active
                                                                               && exorder.RecordType == "5")
                                                           .Select(exorder => exorder.Id)
                                                           .ToList();

                // Only orders linked to one of those external orders remain, and the linked
                // external order is loaded with each order.
                ordersQry = ordersQry.Include(order => order.ExternalOrder)
                                     .Where(order => order.ExternalOrderId.HasValue && quoteExOrderIds.Contains(order.ExternalOrderId.Value));
            }
            else if (type == InvoiceTypes.Box)
            {
                // Box uses the same external-order criteria as Quote except that RecordType is not
                // "5". The two types therefore split the qualifying external orders between them.
                var externalOrderIds = w8Ctx.ExternalOrders.Where(exorder => exorder.RecordCreated >= fromDate 
                                                                             && exorder.RecordCreated <= toDate 
                                                                             && exorder.RecordDeleted != true
                                                                             && (int)exorder.Processed != (int)ExternalOrderStatuses.Expired
                                                                             && (int)exorder.Processed != (int)ExternalOrderStatuses.Cancelled
                                                                             && (int)exorder.Processed != (int)ExternalOrderStatuses.Active
                                                                             && exorder.RecordType != "5")
                                                           .Select(exorder => exorder.Id)
                                                           .ToList();

                ordersQry = ordersQry.Include(order => order.ExternalOrder)
                                     .Where(order => order.ExternalOrderId.HasValue && externalOrderIds.Contains(order.ExternalOrderId.Value));
            }
            else
            {
                // Department is required only for types other than Quote and Box, which filter
                // through external orders instead.
                if (departmentId.HasValue == false)
                {
                    throw new InvalidInputException("DepartmentID not specified");
                }

                ordersQry = ordersQry.Where(order => order.DepartmentId == departmentId.Value);
                // Each order is dated by DeliveryDate if present, else by FinishedDateTime, else
                // by the later of S1DateTime and S2DateTime. S1DateTime is used when S2DateTime is
                // null or not later. For example, with no delivery or finished date, S1 at 10:00
                // and S2 at 14:00, the S2 time is compared.
                ordersQry = ordersQry.Where(ticket => (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate >= fromDate :
                                                       ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime >= fromDate :
                                                       ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime >= fromDate : ticket.S2DateTime >= fromDate));
                // The upper bound picks the same date as the lower bound, so an order is kept when
                // fromDate <= chosen date <= toDate, with both ends inclusive.
                ordersQry = ordersQry.Where(ticket => (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate <= toDate :
                                                       ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime <= toDate :
                                                       ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime <= toDate : ticket.S2DateTime <= toDate));
            }

            return ordersQry;
        }

        /// <summary>
        /// Builds the creation query, which always excludes paid and already-invoiced orders.
        /// Explicit OrderIds take precedence over everything else, then ExternalOrderIds, and both
        /// return before the type switch. Only when neither is given does the department,
        /// date-window and grouping filter apply.
        /// </summary>
        private IQueryable<Orders> BuildOrderQuery(WeighingSystemContext w8Ctx, CreateW8InvoiceRequest request)
        {
            IQueryable<Orders> ordersQry = w8Ctx.Orders.Include(order => order.OrderLines)
                                                        .Include(order => order.Project)
                                                        .Include(order => order.Zone)
                                                        .AsSplitQuery()
                                                        .Where(order => order.RecordDeleted == false
                                                                        && order.Status == (int)OrderStatuses.ClosedAndWeighed
                                                                        && (order.Payment == null || order.Payment == false)
                                                                        && (order.PaymentCheck == null || order.PaymentCheck == false)
                                                                        && (order.PaymentCard == null || order.PaymentCard == false)
                                                                        && String.IsNullOrEmpty(order.InvoiceNumber));

            if (CollectionHelper.IsNullOrEmpty(request.OrderIds) == false)
            {
                return ordersQry.Where(order => request.OrderIds.Contains(order.Id));
            }
            else if (CollectionHelper.IsNullOrEmpty(request.ExternalOrderIds) == false)
            {
                // The external order is loaded with each order, and orders without an external
                // order id are dropped.
                return ordersQry.Include(order => order.ExternalOrder)
                                .Where(order => order.ExternalOrderId.HasValue && request.ExternalOrderIds.Contains(order.ExternalOrderId.Value));
            }
            else
            {
                // Without explicit ids, the department and date window from the request define the
                // candidate orders. The date rule is the same delivery, finished and scale-time
                // choice as in the search overload.
                ordersQry = ordersQry.Where(order => order.DepartmentId == request.DepartmentId);
                ordersQry = ordersQry.Where(ticket => (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate >= request.FromDate :
                                                      ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime >= request.FromDate :
                                                      ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime >= request.FromDate : ticket.S2DateTime >= request.FromDate));
                ordersQry = ordersQry.Where(ticket => (ticket.DeliveryDate.HasValue ? ticket.DeliveryDate <= request.ToDate :
                                                      ticket.FinishedDateTime.HasValue ? ticket.FinishedDateTime <= request.ToDate :
                                                      ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime <= request.ToDate : ticket.S2DateTime <= request.ToDate));
            }

            // Each grouping type needs its own id list and adds a filter on it. Types without a
            // case here, such as Quote and Box, fall to the default and throw, unless order or
            // external order ids returned earlier.
            switch (request.Type)
            {
                case InvoiceTypes.Ticket:
                    if (CollectionHelper.IsNullOrEmpty(request.OrderIds))
                    {
                        throw new InvalidInputException($"OrderIds must be provided to generate invoices grouped by {InvoiceTypes.Ticket.ToString()}");
                    }

                    return ordersQry.Where(order => request.OrderIds.Contains(order.Id));
                case InvoiceTypes.Client:
                    if (CollectionHelper.IsNullOrEmpty(request.ClientIds))
                    {
                        throw new InvalidInputException($"ClientIds must be provided to generate invoices grouped by {InvoiceTypes.Client.ToString()}");
                    }

                    // Orders without a client never match, because the HasValue test comes before
                    // the Contains.
                    return ordersQry.Where(order => order.ClientId.HasValue && request.ClientIds.Contains(order.ClientId.Value));
                case InvoiceTypes.Project:
                    if (CollectionHelper.IsNullOrEmpty(request.ProjectIds))
                    {
                        throw new InvalidInputException($"ProjectIds must be provided to generate invoices grouped by {InvoiceTypes.Project.ToString()}");
                    }

                    return ordersQry.Where(order => order.ProjectId.HasValue && request.ProjectIds.Contains(order.ProjectId.Value));
                case InvoiceTypes.ProjectPO:
                    if (CollectionHelper.IsNullOrEmpty(request.PONumbers))
                    {
                        throw new InvalidInputException($"PONumbers must be provided to generate invoices grouped by {InvoiceTypes.ProjectPO.ToString()}");
                    }

                    // The PO number is read from the project's Address2. Orders without a project,
                    // or with an empty Address2, can never match.
                    return ordersQry.Where(order => order.ProjectId.HasValue
                                                    && !String.IsNullOrEmpty(order.Project.Address2)
                                                    && request.PONumbers.Contains(order.Project.Address2));
                default:
                    throw new InvalidInputException($"Invoice type {request.Type} is unknown");
            }
        }

        /// <summary>
        /// Builds an invoice for a single order. Client and project details are copied from the
        /// order, and the amount is computed by passing a one-element list to TotalInvoice. Dates,
        /// status and remarks come from the request.
        /// </summary>
        private Invoices CreateInvoice(CreateW8InvoiceRequest request, Orders order, long invoiceNumber, int refNo, PriceCalculationSettings priceSettings)
        {
            var invoice = new Invoices
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = refNo,
                Status = request.Status,
                ClientName = order.ClientName,
                ClientId = order.ClientId,
                ProjectId = order.ProjectId,
                ProjectName = order.ProjectName,
                ProjectPO = order.ProjectAddress2,
                InvoiceNumber = invoiceNumber.ToString(),
                Type = request.Type,
                PaymentType = request.PaymentType, // E.g. "AccountInvoice" or "CashPayment" or "CardPayment"
            };

            // Calculate invoice amount
            invoice.InvoiceAmount = Classes.Helpers.InvoiceHelper.TotalInvoice(new List<Orders>() { order }, priceSettings);
            invoice.InvoiceDate = request.InvoiceDate;
            invoice.ToDate = request.ToDate;
            invoice.FromDate = request.FromDate;
            invoice.DueDate = request.DueDate;
            // CompletedDate is set only when Status equals "Paid" exactly. If the request has no
            // completed date, the current UTC time is also written back into
            // request.CompletedDate. Later invoices built from the same request then reuse that
            // same timestamp.
            invoice.CompletedDate = request.Status == "Paid" ? request.CompletedDate ?? (request.CompletedDate = DateTime.UtcNow) : (DateTime?)null;
            invoice.Remarks = request.Remarks;

            return invoice;
        }

        /// <summary>
        /// Builds one invoice for a group of orders, with the amount totalled over the whole group.
        /// Client and project fields start as null and are filled below according to the type, from
        /// the group key and groupedObject. Types with no branch below keep them null.
        /// </summary>
        private Invoices CreateInvoice<TKey>(CreateW8InvoiceRequest request, IGrouping<TKey, Orders> orders, long invoiceNumber, int refNo, object groupedObject, PriceCalculationSettings priceSettings)
        {
            var invoice = new Invoices
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = refNo,
                Status = request.Status,
                ClientName = null,
                ClientId = null,
                ProjectId = null,
                ProjectName = null,
                ProjectPO = null,
                InvoiceNumber = invoiceNumber.ToString(),
                Type = request.Type,
                PaymentType = request.PaymentType, // E.g. "AccountInvoice" or "CashPayment" or "CardPayment"

                // Calculate invoice amount
                InvoiceAmount = Classes.Helpers.InvoiceHelper.TotalInvoice(orders.ToList(), priceSettings),
                InvoiceDate = request.InvoiceDate,
                ToDate = request.ToDate,
                FromDate = request.FromDate,
                DueDate = request.DueDate,
                CompletedDate = request.Status == "Paid" ? request.CompletedDate ?? (request.CompletedDate = DateTime.UtcNow) : (DateTime?)null,
                Remarks = request.Remarks
            };

            if (request.Type == InvoiceTypes.Client)
            {
                // The key is read as int? with as, so a key of any other type leaves ClientId
                // null. The name comes only from a Clients object passed as groupedObject.
                invoice.ClientId = orders.Key as int?;
                invoice.ClientName = (groupedObject as Clients)?.Name;
            }
            else if (request.Type == InvoiceTypes.Project)
            {
                // The same rules apply to the project: a non-int key gives a null ProjectId, and
                // the name comes only from a Projects object.
                invoice.ProjectId = orders.Key as int?;
                invoice.ProjectName = (groupedObject as Projects)?.Name;
            }
            else if (request.Type == InvoiceTypes.ProjectPO)
            {
                // For PO grouping, groupedObject carries the PO string itself; any other object
                // type yields null.
                invoice.ProjectPO = (groupedObject as string);
            }
            else if (request.Type == InvoiceTypes.Quote)
            {
                var exOrder = (groupedObject as ExternalOrders);
                // The external order's Id takes priority over the group key, and the key is used
                // only when groupedObject is not an ExternalOrders. Client and project details are
                // copied from the external order and stay null without one.
                invoice.ExternalOrderId = exOrder != null ? exOrder.Id : orders.Key as int?;
                invoice.ClientName = exOrder?.ClientName;
                invoice.ClientId = exOrder?.ClientId;
                invoice.ProjectName = exOrder?.ClientProjectName;
                invoice.ProjectId = exOrder?.ProjectId;
            }

            return invoice;
        }

        /// <summary>
        /// When lastUsed is given, lastUsed + 1 is probed first and returned if no invoice has that
        /// number. Otherwise, or if it is taken, the table maximum plus one is used. For example,
        /// with lastUsed 41 and "42" unused, the result is 42. If "42" exists and the numeric
        /// maximum is 57, the result is 58.
        /// </summary>
        private long GetNextInvoiceNumber(WeighingSystemContext w8Ctx, long? lastUsed = null)
        {
            //If the invoice number is just numbers, we can return the max === Much faster than executing through the EF on large DB's
            if (lastUsed.HasValue)
            {
                var next = lastUsed.Value + 1;
                // The probe compares the number as text, because InvoiceNumber is stored as a
                // string.
                if(w8Ctx.Invoices.Any(invoice => invoice.InvoiceNumber == next.ToString()) == false)
                {
                    return next;
                }
            }

            // The table is checked for rows first, because MAX over an empty table returns NULL
            // rather than a number. An empty table yields 1.
            if (w8Ctx.Invoices.Any())
            {
                return w8Ctx.Database.ExecuteScalar<long>("SELECT MAX(CAST([InvoiceNumber] AS BIGINT)) FROM [Invoices]") + 1;
            }

            return 1;
        }

        #endregion
    }
}
