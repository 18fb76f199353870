/*
 * Builds the v2 ticket, project and project-vehicle reports from the yard database's Orders. Each
 * builder narrows a query through _FilterOrders and its own id filters, then passes it to
 * _Summarize. _Summarize loads the matching tickets with their zone, vehicle and product data,
 * turns each into a row through _TicketRow, and totals weight, price and price with tax. The
 * groupBy names are split at commas and handed to GetGroupSummaryRecurse for the nested groups;
 * the project builders default them to "projects" or "projects,vehicles". _Summarize disposes the
 * shared _ctx, so nothing may use that context after it returns.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The report builders of the v2 reports: each reads the tenant yard's finished and open
    /// tickets (Orders with their OrderLines) that match its filters, and sums them up by the
    /// comma-separated groupBy names through GetGroupSummaryRecurse.
    /// </summary>
    public partial class ReportsController
    {
        /// <summary>The tenant of a request is the yard of its route; its name is the yard id.</summary>
        private TenantContext _tenantContext => new TenantContext { Name = RouteData.Values["yardid"]?.ToString() };

        /// <summary>
        /// This is a new instance per controller, and UtcOffsetMinutes stays 0 unless something
        /// sets it.
        /// </summary>
        private readonly RequestContext _requestContext = new RequestContext();

        private class TenantContext
        {
            public string Name { get; set; }
        }

        private class RequestContext
        {
            public int UtcOffsetMinutes { get; set; }
        }

        /// <summary>The offset as hours and minutes, e.g. 90 minutes gives "01:30".</summary>
        private static string _GetHoursAndMinutesFromOffSet(TimeSpan offset)
        {
            // hh is the two-digit hours part of the TimeSpan, so 5 minutes gives "00:05".
            return offset.ToString(@"hh\:mm");
        }

        /// <summary>
        /// materialId is passed as the product filter, so a ticket matches when any of its live
        /// lines has one of those products. Each further id list narrows the set.
        /// </summary>
        private ReportGroupingView _BuildTicketResult(string[] columns, string startDate, string endDate, string ticketTypes,
            string projectIds, string clientIds, string vehicleIds, string zoneIds, string weightImageStatuses,
            string plateImageStatuses, int productionYardId, string primaryCarrierId, string materialId,
            string createdByUserId, string regionId, bool includeTickets, string groupBy)
        {
            var orders = _FilterOrders(startDate, endDate, projectIds, clientIds, productIds: materialId);
            // The pattern match applies a filter only when _Ids returned an array; a ticket whose
            // vehicle, zone, haulier or user is null drops out once that list is given.
            if (_Ids(vehicleIds) is { } vehicles)
                orders = orders.Where(o => o.VehicleId != null && vehicles.Contains(o.VehicleId.Value));
            if (_Ids(zoneIds) is { } zones)
                orders = orders.Where(o => o.ZoneId != null && zones.Contains(o.ZoneId.Value));
            if (_Ids(primaryCarrierId) is { } carriers)
                orders = orders.Where(o => o.HaulierId != null && carriers.Contains(o.HaulierId.Value));
            if (_Ids(createdByUserId) is { } users)
                orders = orders.Where(o => o.UserId != null && users.Contains(o.UserId.Value));

            // With no groupBy the result holds only the totals, plus the tickets themselves when
            // includeTickets is set.
            return _Summarize("tickets", orders, groupBy, includeTickets);
        }

        private ReportGroupingView _BuildProjectsResult(string[] columns, string startDate, string endDate, string projectType,
            string projectIds, string clientIds, int productionYardId, string carrierCompanyId, string productIds,
            string regionId, bool includeTickets, string groupBy)
        {
            // Only tickets tied to a project count in the project reports, whatever other filters
            // are given.
            var orders = _FilterOrders(startDate, endDate, projectIds, clientIds, productIds).Where(o => o.ProjectId != null);
            if (_Ids(projectType) is { } types)
                orders = orders.Where(o => o.ProjectTypeId != null && types.Contains(o.ProjectTypeId.Value));
            if (_Ids(carrierCompanyId) is { } carriers)
                orders = orders.Where(o => o.HaulierId != null && carriers.Contains(o.HaulierId.Value));

            // An empty groupBy falls back to grouping by project, so this report always has at
            // least one grouping level.
            return _Summarize("projects", orders, string.IsNullOrEmpty(groupBy) ? "projects" : groupBy, includeTickets);
        }

        private ReportGroupingView _BuildProjectVehiclesResult(string[] columns, string startDate, string endDate, string projectType,
            string projectIds, string clientIds, int productionYardId, string vehicleIds, string productIds,
            string regionId, bool includeTickets, string groupBy)
        {
            var orders = _FilterOrders(startDate, endDate, projectIds, clientIds, productIds).Where(o => o.ProjectId != null);
            if (_Ids(projectType) is { } types)
                orders = orders.Where(o => o.ProjectTypeId != null && types.Contains(o.ProjectTypeId.Value));
            if (_Ids(vehicleIds) is { } vehicles)
                orders = orders.Where(o => o.VehicleId != null && vehicles.Contains(o.VehicleId.Value));

            // The default groups by project first, then by vehicle within each project.
            return _Summarize("project-vehicles", orders, string.IsNullOrEmpty(groupBy) ? "projects,vehicles" : groupBy, includeTickets);
        }

        /// <summary>
        /// The yard's tickets that are not deleted, created from startDate up to endDate (either may
        /// be missing), of the given projects, clients and products (comma-separated ids; none
        /// given means no filter).
        /// </summary>
        private IQueryable<Orders> _FilterOrders(string startDate, string endDate, string projectIds, string clientIds, string productIds)
        {
            // RecordDeleted is nullable; != true keeps rows where it is null or false.
            var orders = _ctx.Yard.Orders.Where(o => o.RecordDeleted != true);
            if (!string.IsNullOrEmpty(startDate))
            {
                // DateTimeOffset.Parse keeps the clock time as written and .DateTime drops the
                // offset, so RecordCreated is compared with that time unconverted. Text that does
                // not parse throws FormatException.
                var start = DateTimeOffset.Parse(startDate).DateTime;
                orders = orders.Where(o => o.RecordCreated >= start);
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                var end = DateTimeOffset.Parse(endDate).DateTime;
                // The bound is inclusive, and a date-only end date parses to midnight, so tickets
                // created later that day fall outside it.
                orders = orders.Where(o => o.RecordCreated <= end);
            }
            if (_Ids(projectIds) is { } projects)
                orders = orders.Where(o => o.ProjectId != null && projects.Contains(o.ProjectId.Value));
            if (_Ids(clientIds) is { } clients)
                orders = orders.Where(o => o.ClientId != null && clients.Contains(o.ClientId.Value));
            // A ticket matches when at least one of its live lines has a listed product; its other
            // live lines are still loaded and summed by _TicketRow.
            if (_Ids(productIds) is { } products)
                orders = orders.Where(o => o.OrderLines.Any(ol => ol.RecordDeleted != true && ol.ProductId != null && products.Contains(ol.ProductId.Value)));
            return orders;
        }

        /// <summary>Comma-separated ids ("3,5"), or null when none are given.</summary>
        private static int[] _Ids(string ids)
        {
            // Entries are trimmed and empties skipped, so " 3, ,5" gives [3, 5]. A non-number
            // throws FormatException from int.Parse. A string of only commas gives an empty array
            // rather than null, so its filter then matches no ticket.
            return string.IsNullOrEmpty(ids) ? null : ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        }

        /// <summary>
        /// The totals of all the tickets, with their groups by the groupBy names; the tickets
        /// themselves are listed at the last grouping level (or here, with no grouping) when
        /// includeTickets is set.
        /// </summary>
        private ReportGroupingView _Summarize(string objectType, IQueryable<Orders> orders, string groupBy, bool includeTickets)
        {
            List<ReportGroupTicketView> tickets;
            // Disposing _ctx here ends its use for the request. ToList runs inside the block, so
            // the ticket rows are fully read before the context goes.
            using (_ctx)
            {
                // The includes load each line's product with its group and type so _TicketRow can
                // read their names from memory. AsEnumerable makes _TicketRow run on the client
                // rather than in SQL. Ordering by Id gives the rows a stable order.
                tickets = orders
                    .Include(o => o.Zone)
                    .Include(o => o.Vehicle)
                    .Include(o => o.OrderLines).ThenInclude(ol => ol.Product).ThenInclude(p => p.ProductGroup)
                    .Include(o => o.OrderLines).ThenInclude(ol => ol.Product).ThenInclude(p => p.ProductType)
                    .OrderBy(o => o.Id)
                    .AsEnumerable()
                    .Select(_TicketRow)
                    .ToList();
            }

            // A null or empty groupBy gives no levels; spaces around names are trimmed, so
            // "projects, vehicles" gives the two names "projects" and "vehicles".
            var grouping = (groupBy ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Tickets with a null weight or price add nothing to the totals, as Sum skips nulls.
            // Tickets are listed at the top only when there is no grouping; otherwise
            // GetGroupSummaryRecurse, starting at level 0 with no parent, gets them along with
            // includeTickets.
            return new ReportGroupingView
            {
                ObjectType = objectType,
                TicketCount = tickets.Count,
                TotalWeight = tickets.Sum(t => t.TicketWeight) ?? 0,
                TotalPrice = tickets.Sum(t => t.TicketPrice) ?? 0,
                TotalPriceWithTax = tickets.Sum(t => t.TicketPriceWithTax) ?? 0,
                SubGroupSummary = grouping.Length > 0 ? GetGroupSummaryRecurse(grouping, 0, null, tickets, includeTickets) : null,
                Tickets = includeTickets && grouping.Length == 0 ? new List<object>(tickets) : new List<object>()
            };
        }

        /// <summary>
        /// A ticket with its lines that are not deleted; its weight, price and price with tax are
        /// the sums of its lines' net weights, base amounts and base amounts with VAT.
        /// </summary>
        private static ReportGroupTicketView _TicketRow(Orders o)
        {
            // Deleted lines are left out of the row and its sums. A line without a loaded product
            // gets null type and group ids and names through the null-conditional reads.
            var lines = o.OrderLines.Where(ol => ol.RecordDeleted != true).Select(ol => new OrderLineSlimView
            {
                Id = ol.Id,
                RecordCreated = ol.RecordCreated,
                RecordEdited = ol.RecordEdited,
                RecordDeleted = ol.RecordDeleted,
                ProductId = ol.ProductId,
                ProductName = ol.ProductName,
                ProductUnitPrice = ol.ProductUnitPrice,
                ProductTypeId = ol.Product?.ProductTypeId,
                ProductType = ol.Product?.ProductType?.Name,
                ProductGroupId = ol.Product?.ProductGroupId,
                ProductGroup = ol.Product?.ProductGroup?.Name,
                S1Weight = ol.S1Weight,
                S1DateTime = ol.S1DateTime,
                S2Weight = ol.S2Weight,
                S2DateTime = ol.S2DateTime,
                M3stk = ol.M3stk,
                AdjustmentWeight = ol.AdjustmentWeight,
                BaseAmount = ol.BaseAmount,
                Vatpercent = ol.Vatpercent,
                NetWeight = ScaleTicketLineView.GetNetWeight(ol)
            }).ToList();

            // Each line adds its VAT percent on top of its base amount: 100 at 10 percent gives
            // 100 × 1.10 = 110. A line with a null BaseAmount or Vatpercent gives null through
            // lifted arithmetic, and Sum skips it.
            return new ReportGroupTicketView
            {
                TicketId = o.Id,
                RecordCreated = o.RecordCreated,
                ClientId = o.ClientId,
                ClientName = o.ClientName,
                ProjectId = o.ProjectId,
                ProjectName = o.ProjectName,
                VehicleId = o.VehicleId,
                VehicleName = o.Vehicle?.Name,
                LicensePlate = o.VehicleRegNo,
                ZoneID = o.ZoneId,
                ZoneName = o.Zone?.Name,
                Custom2 = o.Custom2,
                TicketWeight = lines.Sum(ol => ol.NetWeight),
                TicketPrice = lines.Sum(ol => ol.BaseAmount),
                TicketPriceWithTax = lines.Sum(ol => ol.BaseAmount * (1 + (ol.Vatpercent / 100))),
                OrderLines = lines
            };
        }
    }
}
