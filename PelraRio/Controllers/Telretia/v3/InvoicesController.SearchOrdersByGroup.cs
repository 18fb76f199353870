/*
 * Serves the grouped order search for a location and returns one summary row per client, project,
 * project PO, external order or quote/preorder. The request is authorised first and its query
 * values are checked. The target database must pass a version check, and an invoice-number search
 * also needs view permission on that invoice. The group name picks an invoice type, which shapes
 * the order query built by BuildOrderQuery and the grouping applied to it. Each group is priced
 * with the department's price settings and wrapped in a single-page result.
 */
#region

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response.General;
using PelraRio.Classes;
using PelraRio.Classes.Helpers;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.WeighingSystem;

#endregion

namespace PelraRio.Controllers.Telretia.v3
{
    /// <summary>
    /// Used to gather historic invoice/order data
    /// </summary>
    public partial class InvoicesController : ControllerBase
    {
        #region Searching API

        /// <summary>
        /// Search invoices grouped by a set of defined functions i.e. Client, Project, etc
        /// </summary>
        /// <remarks>
        /// Can search by one of the following:
        /// - Client
        /// - Project
        /// - ProjectPO
        /// - ExternalOrder
        /// - QuotePreOrder
        /// </remarks>
        /// <param name="locationId">Telretia Database location identifier</param>
        /// <param name="groupBy">Group results by one of the invoice objects</param>
        /// <param name="departmentId">Tenant Identifier (Optional only if searching by InvoiceNumber)</param>
        /// <param name="fromDate">the start date to search from (Optional only if searching by InvoiceNumber)</param>
        /// <param name="toDate">the ending date to search to (Optional only if searching by InvoiceNumber)</param>
        /// <param name="includeTickets">Include tickets in the results</param>
        /// <param name="invoiceNumber">Filter by a specific invoice number. This will exclude any tickets without that invoice number against it</param>
        /// <returns>
        /// - `200 OK` Success with the result payload
        /// - `400 Bad Request` Errors in the request
        /// - `401 Unauthorized` The API Key is invalid
        /// - `404 Not Found` The invoices returned have not been found
        /// - `422 Unprocessible Entity` The request has been denied, depending on the resulting error an content-body maybe available
        /// </returns>
        [HttpGet("SearchOrders/{groupBy:alpha}")]
        [ProducesResponseType(typeof(SearchResultsView<InvoiceOrderGroupView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> SearchOrdersByGroupAsync([FromRoute]int locationId,
                                                                  [FromRoute]string groupBy,
                                                                  [FromQuery]int? departmentId,
                                                                  [FromQuery]DateTime? fromDate,
                                                                  [FromQuery]DateTime? toDate,
                                                                  [FromQuery]string invoiceNumber,
                                                                  [FromQuery]bool includeTickets = false,
                                                                  [FromQuery]List<string> entityIds = null)
        {
            // Authorisation runs before any input check, so an invalid key is rejected even when
            // the query string is also incomplete; the result is kept for the invoice permission
            // check below.
            var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true).ConfigureAwait(false);

            // The date range and department are only optional when an invoice number is given; for
            // example, invoiceNumber=INV1 alone passes, but a search with no invoice number and no
            // toDate throws.
            if (string.IsNullOrEmpty(invoiceNumber) && (!departmentId.HasValue || !fromDate.HasValue || !toDate.HasValue))
            {
                throw new InvalidInputException("Must specify DepartmentId, FromDate and ToDate in the query string to complete this request");
            }

            SearchResultsView<InvoiceOrderGroupView> response = null;

            // --------------------------
            // CHECK PERMISSIONS
            // --------------------------
            using var w8Ctx = _ixdero.CreateW8Context(locationId, true);

            // The version check result may be null, and only an explicit IsSupported of false
            // blocks the request, so a null warning lets the search continue.
            var versionWarning = TargetDBSupported(in w8Ctx);
            if (versionWarning?.IsSupported == false)
            {
                throw new NotSupportedException("Target database does not support this version. Please use the `SupportCheck` endpoint for more details");
            }

            // The permission check uses the first invoice with this number whose RecordDeleted is
            // not true; searches without an invoice number skip this object-level check.
            if (!string.IsNullOrEmpty(invoiceNumber) &&
                !authResult.HasObjectPermission(
                    w8Ctx.Invoices.FirstOrDefault(inv => inv.InvoiceNumber == invoiceNumber && inv.RecordDeleted != true),
                    AuthTablePermissions.VIEW,
                    locationId))
            {
                throw new InsufficientPermissionsException();
            }

            // --------------------------
            // PROCESS RESULTS
            // --------------------------

            // Get a key for this search
            var invoiceType = InvoiceTypes.UnDefined;

            // Upper-casing makes the route value case-insensitive, so "client", "Client" and
            // "CLIENT" all select the same grouping.
            groupBy = groupBy.ToUpper();
            switch (groupBy)
            {
                case "CLIENT":
                    invoiceType = InvoiceTypes.Client;
                    break;

                case "PROJECT":
                    invoiceType = InvoiceTypes.Project;
                    break;

                case "PROJECTPO":
                    invoiceType = InvoiceTypes.ProjectPO;
                    break;

                case "EXTERNALORDER":
                    invoiceType = InvoiceTypes.ExternalOrder;
                    break;

                case "QUOTEPREORDER":
                    invoiceType = InvoiceTypes.QuotePreOrder;
                    break;

                // Any other name returns 404 rather than 400, which happens before any order data
                // is loaded.
                default:
                    return NotFound(new ErrorResultView("Invalid Path", $"Grouping {groupBy} is invalid"));
            }

            // The returned query is still unexecuted, so the Include and Where calls added in each
            // case below compose into the single database query that ToListAsync runs.
            var query = BuildOrderQuery(w8Ctx, invoiceType, departmentId, fromDate, toDate, invoiceNumber);
            // A department can only be missing when an invoice number was given, so it is taken
            // from the first order the built query returns, and the price settings then follow
            // that order's department.
            if (!departmentId.HasValue)
            {
                departmentId = query.Select(order => order.DepartmentId).FirstOrDefault();
            }

            var appSettingManager = new AppSettingsManager(w8Ctx);
            // These price settings are loaded once for the resolved department and shared by every
            // group's TicketTotalPrice below.
            var priceSettings = appSettingManager.GetPriceCalcSettings(departmentId.Value, false);

            // Do nasty things to the query to group the results
            // Add in following groups:
            // - Client (Includes ventures)
            // - Projects
            // - Project PO
            // - External Orders
            // - Quote/Preorders
            InvoiceOrderGroupView[] result = null;
            switch (invoiceType)
            {
                case InvoiceTypes.Client:
                    // When entity ids are supplied, each string is converted with ToInt before
                    // matching, so the filter compares numeric client ids.
                    if (!entityIds.IsNullOrEmpty())
                    {
                        var ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        query = query.Where(order => (order.ClientId.HasValue && ids.Contains(order.ClientId.Value)));
                    }

                    // Orders without a client are dropped here, which means a null group key
                    // cannot occur and the Client navigation used for the name and address is
                    // loaded in the same query.
                    var clientOrders = await query.Include(order => order.Client).Where(order => order.ClientId.HasValue).ToListAsync().ConfigureAwait(false);

                    // Grouping, totals and the view conversion run in memory on the loaded list.
                    // The group's first order supplies the client details, and only this grouping
                    // is sorted, by client RefNo.
                    result = clientOrders
                             .GroupBy(order => order.ClientId)
                             .Select(orderGroup => new InvoiceOrderGroupView
                             {
                                 GroupObjectId = orderGroup.Key,
                                 GroupObjectRefNo = orderGroup.FirstOrDefault().Client.RefNo,
                                 GroupObjectName = orderGroup.FirstOrDefault().Client.Name,
                                 ObjectAddress = new StreetAddressView(orderGroup.FirstOrDefault().Client),
                                 TicketTotalPrice = InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                                 NumberOfTickets = orderGroup.Count(),
                                 Tickets = includeTickets ? orderGroup.Select(order => new OrderSlimView(order)).ToList() : null
                             }).OrderBy(group => group.GroupObjectRefNo).ToArray();
                    break;

                case InvoiceTypes.Project:
                    // Entity ids filter on ProjectId with the same integer conversion used for
                    // clients.
                    if (!entityIds.IsNullOrEmpty())
                    {
                        var ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        query = query.Where(order => (order.ProjectId.HasValue && ids.Contains(order.ProjectId.Value)));
                    }

                    // Including Project.Client loads the client needed for GroupObjectSubName in
                    // the same query as the projects.
                    var projectOrders = await query.Include(order => order.Project.Client).Where(order => order.ProjectId.HasValue).ToListAsync().ConfigureAwait(false);

                    // A project with no client gets an empty sub-name instead of null. Groups stay
                    // in the order their first order appears in the loaded list, because this case
                    // applies no sort.
                    result = projectOrders
                             .GroupBy(order => order.ProjectId)
                             .Select(orderGroup => new InvoiceOrderGroupView
                             {
                                 GroupObjectId = orderGroup.Key,
                                 GroupObjectRefNo = orderGroup.FirstOrDefault().Project.RefNo,
                                 GroupObjectName = orderGroup.FirstOrDefault().Project.Name,
                                 GroupObjectSubName = orderGroup.FirstOrDefault().Project.Client == null ? string.Empty : orderGroup.FirstOrDefault().Project.Client.Name,
                                 ObjectAddress = new StreetAddressView(orderGroup.FirstOrDefault().Project),
                                 TicketTotalPrice = InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                                 NumberOfTickets = orderGroup.Count(),
                                 Tickets = includeTickets ? orderGroup.Select(order => new OrderSlimView(order)).ToList() : null
                             }).ToArray();
                    break;

                case InvoiceTypes.ProjectPO:
                    // Here the grouping value is the project's Address2 text, so orders whose
                    // project has an empty or null Address2 are excluded before any id filter.
                    query = query.Include(order => order.Project).Where(order => order.ProjectId.HasValue && !string.IsNullOrEmpty(order.Project.Address2));

                    if (!entityIds.IsNullOrEmpty())
                    {
                        // Unlike the other cases, entity ids are matched as raw strings against
                        // Address2, with no integer conversion.
                        query = query.Where(order => order.ProjectId.HasValue && !string.IsNullOrEmpty(order.Project.Address2) && entityIds.Contains(order.Project.Address2));
                    }

                    var projectPOOrders = await query.ToListAsync().ConfigureAwait(false);

                    // Because the key is text rather than an id, GroupObjectId and
                    // GroupObjectRefNo are null. The sub-name comes from the first order's
                    // ProjectName.
                    result = projectPOOrders.GroupBy(order => order.Project.Address2).Select(orderGroup => new InvoiceOrderGroupView
                                            {
                                                GroupObjectId = null,
                                                GroupObjectRefNo = null,
                                                GroupObjectName = orderGroup.FirstOrDefault().Project.Address2,
                                                GroupObjectSubName = orderGroup.FirstOrDefault().ProjectName,
                                                ObjectAddress = new StreetAddressView(orderGroup.FirstOrDefault().Project),
                                                TicketTotalPrice = InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                                                NumberOfTickets = orderGroup.Count(),
                                                Tickets = includeTickets ? orderGroup.Select(order => new OrderSlimView(order)).ToList() : null
                                            }).ToArray();
                    break;

                case InvoiceTypes.ExternalOrder:
                    // Entity ids are matched numerically against ExternalOrderId.
                    if (!entityIds.IsNullOrEmpty())
                    {
                        var ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        query = query.Where(order => (ids.Contains(order.ExternalOrderId.Value)));
                    }

                    // No HasValue filter is applied in this case, so grouping covers every order
                    // the built query returned for this invoice type.
                    var externalOrders = await query.Include(order => order.ExternalOrder).ToListAsync().ConfigureAwait(false);

                    // GroupObjectRefNo is OrderNo passed through ToInt, while GroupObjectName
                    // keeps the OrderNo text unchanged.
                    result = externalOrders
                                            .GroupBy(order => order.ExternalOrderId)
                                            .Select(orderGroup => new InvoiceOrderGroupView
                                            {
                                                GroupObjectId = orderGroup.Key,
                                                GroupObjectRefNo = orderGroup.FirstOrDefault().ExternalOrder.OrderNo.ToInt(0),
                                                GroupObjectName = orderGroup.FirstOrDefault().ExternalOrder.OrderNo,
                                                GroupObjectSubName = orderGroup.FirstOrDefault().ExternalOrder.ClientName,
                                                TicketTotalPrice = InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                                                NumberOfTickets = orderGroup.Count(),
                                                Tickets = includeTickets ? orderGroup.Select(order => new OrderSlimView(order)).ToList() : null
                                            }).ToArray();
                    break;

                // This path is the same as the external order case; only the invoice type given to
                // BuildOrderQuery differs, so any change to one case should be mirrored in the
                // other.
                case InvoiceTypes.QuotePreOrder:
                    if (!entityIds.IsNullOrEmpty())
                    {
                        var ids = entityIds.Select(itm => itm.ToInt(0)).ToList();
                        query = query.Where(order => (ids.Contains(order.ExternalOrderId.Value)));
                    }

                    var quotePreOrders = await query.Include(order => order.ExternalOrder).ToListAsync().ConfigureAwait(false);

                    // Groups are keyed by ExternalOrderId and are named from the linked external
                    // order's number and client name.
                    result = quotePreOrders
                                            .GroupBy(order => order.ExternalOrderId)
                                            .Select(orderGroup => new InvoiceOrderGroupView
                                            {
                                                GroupObjectId = orderGroup.Key,
                                                GroupObjectRefNo = orderGroup.FirstOrDefault().ExternalOrder.OrderNo.ToInt(0),
                                                GroupObjectName = orderGroup.FirstOrDefault().ExternalOrder.OrderNo,
                                                GroupObjectSubName = orderGroup.FirstOrDefault().ExternalOrder.ClientName,
                                                TicketTotalPrice = InvoiceHelper.TotalInvoice(orderGroup.ToList(), priceSettings),
                                                NumberOfTickets = orderGroup.Count(),
                                                Tickets = includeTickets ? orderGroup.Select(order => new OrderSlimView(order)).ToList() : null
                                            }).ToArray();
                    break;
            }
            // Every valid group name assigns result, because unknown names already returned 404
            // above.
            var numberOfResults = result.Count();

            // All groups are returned as one page, so the metadata repeats the group count; for
            // example, 7 groups give PageNumber 1, PageSize 7, TotalResults 7 and RecordsReturned
            // 7.
            response = new SearchResultsView<InvoiceOrderGroupView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = 1,
                    PageSize = numberOfResults,
                    TotalResults = numberOfResults,
                    RecordsReturned = numberOfResults
                },
                Results = result
            };

            // An empty result still returns 200 with zero groups.
            return Ok(response);
        }

        #endregion 
    }
}
