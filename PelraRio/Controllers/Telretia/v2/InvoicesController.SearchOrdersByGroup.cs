/*
 * Returns invoice orders for one yard, grouped into totals per client, project, project PO,
 * external order or quote pre-order. The request is authorized, the query string is validated, and
 * a 409 is returned if the yard's database fails the support check. A base order query from
 * BuildOrderQuery is narrowed by the caller's auth filters and, optionally, by entityIds, then
 * grouped. Each group is projected into a W8InvoiceOrderGroupView whose TicketTotalPrice comes
 * from InvoiceHelper.TotalInvoice with the department's price settings. All groups are returned as
 * one unpaged page.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.APIModels.Response.General;
using PelraRio.Classes;
using PelraRio.Classes.Helpers;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PelraRio.Common.Models;
using System;
using InvoiceTypes = PelraRio.SQL.Databases.WeighingSystem.InvoiceTypes;

namespace PelraRio.Controllers.Telretia.v2
{
    public partial class InvoicesController : ControllerBase
    {
        /// <summary>
        /// Search invoices and group them by the provided type. The options are Client,Project,ProjectPO,ExternalOrder,QuotePreOrder
        /// </summary>
        /// <param name="yardId"></param>
        /// <param name="groupBy">Client,Project,ProjectPO,ExternalOrder,QuotePreOrder</param>
        /// <param name="departmentId"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="invoiceNumber"></param>
        /// <param name="includeTickets"></param>
        /// <param name="entityIds"></param>
        /// <returns></returns>
        /// <exception cref="InvalidInputException"></exception>
        [HttpGet("SearchOrders/{groupBy:alpha}")]
        [ProducesResponseType(typeof(SearchResultsView<W8InvoiceOrderGroupView>), 200)]
        [ProducesResponseType(typeof(SupportCheckView), 409)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult SearchOrdersByGroup([FromRoute] int yardId, [FromRoute] string groupBy,
            [FromQuery] int? departmentId,
            [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] string invoiceNumber,
            [FromQuery] bool includeTickets = false,
            [FromQuery] List<string> entityIds = null)
        {
            // The authorization result is kept because ApplyAuthFilters needs it later to narrow
            // the order query to what this caller may see.
            var authResponse = _authSvc.Authorize(Request, yardId, true);
            // An invoice number alone is enough to search. Without one, the department and both
            // dates are all required. For example, a request with only fromDate and toDate throws
            // InvalidInputException.
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                //Invalidate the request if there is no DepartmentId, FromDate and ToDate
                if (!departmentId.HasValue || !fromDate.HasValue || !toDate.HasValue)
                {
                    throw new InvalidInputException(
                        "Must specify DepartmentId, FromDate and ToDate in the query string to complete this request");
                }
            }

            // The using declaration disposes the context when the method returns. Every deferred
            // query below is therefore materialized with ToArray before the return.
            using var ctx = ContextBuilder.CreateW8Context(yardId, true);
            // The support check runs before any order query. An unsupported database gets a 409
            // carrying the check result instead of data.
            var supportCheck = TargetDBSupported(ctx);
            if (!supportCheck.IsSupported) return Conflict(supportCheck);

            // This stays null until the result envelope is built at the end.
            SearchResultsView<W8InvoiceOrderGroupView>? response = null;

            // Client is only an initial value. Each accepted route value overwrites it, and any
            // other value returns 404 before it is used.
            var groupByType = InvoiceTypes.Client;
            // Upper-casing makes the route match case-insensitive, so "projectPo" and "PROJECTPO"
            // both select ProjectPO. The alpha route constraint means only letters reach this
            // switch.
            groupBy = groupBy.ToUpper();
            switch (groupBy)
            {
                case "CLIENT":
                    groupByType = InvoiceTypes.Client;
                    break;
                case "PROJECT":
                    groupByType = InvoiceTypes.Project;
                    break;
                case "PROJECTPO":
                    groupByType = InvoiceTypes.ProjectPO;
                    break;
                case "EXTERNALORDER":
                    groupByType = InvoiceTypes.ExternalOrder;
                    break;
                case "QUOTEPREORDER":
                    groupByType = InvoiceTypes.QuotePreOrder;
                    break;
                default:
                    return NotFound(new ErrorResultView("Invalid Path", $"Grouping {groupBy} is invalid"));
            }

            // The grouping type is passed into BuildOrderQuery together with the filters, so the
            // base set of orders can differ by grouping. The result is still a deferred query, so
            // later Where, Include and GroupBy calls are added to the same database query.
            var applicableOrders =
                BuildOrderQuery(ctx, groupByType, departmentId, fromDate, toDate, invoiceNumber)
                    .ApplyAuthFilters(authResponse, yardId);
            // On an invoice-number search with no department, the first matching order's
            // department is used. This runs a query and makes the price settings follow that
            // order's department.
            if (!departmentId.HasValue)
            {
                departmentId = applicableOrders.Select(order => order.DepartmentId).FirstOrDefault();
            }

            // The price settings are read once for the department. They are then shared by every
            // group's TotalInvoice call in whichever branch runs.
            AppSettingsManager appSettingsManager = new(ctx);
            var priceSettings =
                appSettingsManager.GetPriceCalcSettings(departmentId.Value, false);

            // Each of the five values the first switch can produce has a case below that assigns
            // this array.
            W8InvoiceOrderGroupView[]? foundOrderGroups = null;

            switch (groupByType)
            {
                // For client grouping, entityIds are client ids. After conversion with ToInt(0),
                // only orders whose ClientId is in that list remain.
                case InvoiceTypes.Client:
                    if (!entityIds.IsNullOrEmpty())
                    {
                        List<int> ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        applicableOrders = applicableOrders.Where(order =>
                            order.ClientId.HasValue && ids.Contains(order.ClientId.Value));
                    }

                    // Orders without a client are dropped, then orders are grouped by ClientId.
                    // The first order in each group supplies the client's ref number, name and
                    // addresses. For example, three orders for client 7 and one for client 9 give
                    // two groups with NumberOfTickets 3 and 1. Each group's ticket list is filled
                    // only when includeTickets is true.
                    var ordersByClient = applicableOrders
                        .Include(order => order.Client)
                        .Where(order => order.ClientId.HasValue)
                        .GroupBy(order => order.ClientId).Select(orderGroup => new W8InvoiceOrderGroupView
                        {
                            GroupObjectId = orderGroup.Key,
                            GroupObjectRefNo = orderGroup.FirstOrDefault().Client.RefNo,
                            GroupObjectName = orderGroup.FirstOrDefault().Client.Name,
                            GroupObjectAddress1 = orderGroup.FirstOrDefault().Client.Address1,
                            GroupObjectAddress2 = orderGroup.FirstOrDefault().Client.Address2,
                            TicketTotalPrice =
                                InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                            Tickets = includeTickets ? orderGroup.ToList().Select(order => new ScaleTicketViewV2(order)).ToList() : null,
                            NumberOfTickets = orderGroup.Count()
                        });


                    foundOrderGroups = ordersByClient.ToArray();
                    break;
                // For project grouping, entityIds are project ids, converted the same way as
                // client ids.
                case InvoiceTypes.Project:
                    if (!entityIds.IsNullOrEmpty())
                    {
                        List<int> ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        applicableOrders = applicableOrders.Where(order =>
                            order.ProjectId.HasValue && ids.Contains(order.ProjectId.Value));
                    }

                    // Project.Client is included so the child name can show the project's client.
                    // A project without a client yields an empty string rather than a null access.
                    var ordersByProject = applicableOrders
                        .Include(order => order.Project.Client)
                        .Where(order => order.ProjectId.HasValue)
                        .GroupBy(order => order.ProjectId)
                        .Select(orderGroup => new W8InvoiceOrderGroupView()
                        {
                            GroupObjectId = orderGroup.Key,
                            GroupObjectRefNo = orderGroup.FirstOrDefault().Project.RefNo,
                            GroupObjectName = orderGroup.FirstOrDefault().Project.Name,
                            GroupObjectAddress1 = orderGroup.FirstOrDefault().Project.Address1,
                            GroupObjectAddress2 = orderGroup.FirstOrDefault().Project.Address2,
                            TicketTotalPrice =
                                InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                            GroupChildObjectName = orderGroup.FirstOrDefault().Project.Client == null
                                ? ""
                                : orderGroup.FirstOrDefault().Project.Client.Name,
                            Tickets = includeTickets ? orderGroup.ToList().Select(order => new ScaleTicketViewV2(order)).ToList() : null,
                            NumberOfTickets = orderGroup.Count()
                        });


                    foundOrderGroups = ordersByProject.ToArray();
                    break;
                // Project PO grouping treats Project.Address2 as the PO value. Only orders with a
                // project whose Address2 is non-empty are kept.
                case InvoiceTypes.ProjectPO:
                    applicableOrders = applicableOrders
                        .Include(order => order.Project)
                        .Where(order => order.ProjectId.HasValue && !string.IsNullOrEmpty(order.Project.Address2));

                    // Here entityIds are compared as strings against Address2 without conversion,
                    // so callers pass PO values rather than numeric ids.
                    if (!entityIds.IsNullOrEmpty())
                    {
                        applicableOrders = applicableOrders.Where(order =>
                            order.ProjectId.HasValue && !string.IsNullOrEmpty(order.Project.Address2) &&
                            entityIds.Contains(order.Project.Address2));
                    }

                    // Grouping is by the Address2 string. Orders from different projects that
                    // share the same value form one group, and the name and address come from the
                    // first order's project. Because the key is not an id, GroupObjectId and
                    // GroupObjectRefNo are null. The first order's ProjectName becomes the child
                    // name.
                    var ordersByPO = applicableOrders
                        .GroupBy(order => order.Project.Address2)
                        .Select(orderGroup => new W8InvoiceOrderGroupView()
                        {
                            GroupObjectId = null,
                            GroupObjectRefNo = null,
                            GroupObjectName = orderGroup.FirstOrDefault().Project.Address2,
                            GroupObjectAddress1 = orderGroup.FirstOrDefault().Project.Address1,
                            GroupObjectAddress2 = orderGroup.FirstOrDefault().Project.Address2,
                            TicketTotalPrice =
                                InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                            GroupChildObjectName = orderGroup.FirstOrDefault().ProjectName,
                            Tickets = includeTickets ? orderGroup.ToList().Select(order => new ScaleTicketViewV2(order)).ToList() : null,
                            NumberOfTickets = orderGroup.Count()
                        });


                    foundOrderGroups = ordersByPO.ToArray();
                    break;
                // For external order grouping, entityIds are external order ids, matched against
                // ExternalOrderId.
                case InvoiceTypes.ExternalOrder:
                    if (!entityIds.IsNullOrEmpty())
                    {
                        List<int> ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        applicableOrders = applicableOrders.Where(order =>
                            ids.Contains(order.ExternalOrderId.Value));
                    }

                    // Orders are grouped by ExternalOrderId. OrderNo serves as the name and,
                    // converted with ToInt(0), as the ref number. The external order's client name
                    // is the child name.
                    var ordersByExternalOrder = applicableOrders
                        .Include(order => order.ExternalOrder)
                        .GroupBy(order => order.ExternalOrderId)
                        .Select(orderGroup => new W8InvoiceOrderGroupView()
                        {
                            GroupObjectId = orderGroup.Key,
                            GroupObjectRefNo =
                                orderGroup.FirstOrDefault().ExternalOrder.OrderNo.ToInt(0),
                            GroupObjectName = orderGroup.FirstOrDefault().ExternalOrder.OrderNo,
                            GroupChildObjectName = orderGroup.FirstOrDefault().ExternalOrder.ClientName,
                            TicketTotalPrice =
                                InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                            Tickets = includeTickets ? orderGroup.ToList().Select(order => new ScaleTicketViewV2(order)).ToList() : null,
                            NumberOfTickets = orderGroup.Count()
                        });


                    foundOrderGroups = ordersByExternalOrder.ToArray();
                    break;
                // Quote pre-order filtering by entityIds matches ExternalOrderId, the same as for
                // external orders.
                case InvoiceTypes.QuotePreOrder:
                    if (!entityIds.IsNullOrEmpty())
                    {
                        List<int> ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        applicableOrders = applicableOrders.Where(order =>
                            ids.Contains(order.ExternalOrderId.Value));
                    }

                    // The projection matches the external order case. Which orders qualify as
                    // quote pre-orders is decided by the grouping type passed to BuildOrderQuery.
                    var ordersByQuotePreOrder = applicableOrders
                        .Include(order => order.ExternalOrder)
                        .GroupBy(order => order.ExternalOrderId)
                        .Select(orderGroup => new W8InvoiceOrderGroupView()
                        {
                            GroupObjectId = orderGroup.Key,
                            GroupObjectRefNo =
                                orderGroup.FirstOrDefault().ExternalOrder.OrderNo.ToInt(0),
                            GroupObjectName = orderGroup.FirstOrDefault().ExternalOrder.OrderNo,
                            GroupChildObjectName = orderGroup.FirstOrDefault().ExternalOrder.ClientName,
                            TicketTotalPrice =
                                InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                            NumberOfTickets = orderGroup.Count(),
                            Tickets = includeTickets ? orderGroup.ToList().Select(order => new ScaleTicketViewV2(order)).ToList() : null
                        });


                    foundOrderGroups = ordersByQuotePreOrder.ToArray();
                    break;
            }


            // There is no paging, so one count fills every metadata field. For example, four
            // groups give PageNumber 1, PageSize 4, TotalResults 4 and RecordsReturned 4.
            int totalOrderGroups = foundOrderGroups.Count();

            response = new()
            {
                MetaData = new()
                {
                    PageNumber = 1,
                    PageSize = totalOrderGroups,
                    TotalResults = totalOrderGroups,
                    RecordsReturned = totalOrderGroups
                },
                Results = foundOrderGroups
            };


            // The result is returned with status 200. An empty search returns an empty Results
            // array with counts of zero.
            return Ok(response);
        }
    }
}
