/*
 * Builds a tree of ticket report summaries. Each level groups tickets by one key named in the
 * grouping array: yard, product, product group, product type, zone, day or month. Every group gets
 * counts and price, weight, tax and state-fee totals. GetGroupSummaryRecurse handles one level per
 * call and passes each group's tickets to a call for the next grouping name, so the grouping order
 * sets the nesting order. The same objectIds array filters tickets by yard at every level, and its
 * first entry also selects the product, product group, product type, day or month to keep.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ExtensionMethods.HelperMethods;
using PelraRio.Utility;

namespace PelraRio.Controllers.Telretia.v2;

/// <summary>
/// The route template puts this controller under api/telretia/v2/{yardid}/reports, because
/// [controller] becomes the class name without its Controller suffix; IgnoreApi keeps its actions
/// out of ApiExplorer descriptions.
/// </summary>
[ApiController, Route("api/telretia/v2/{yardid}/[controller]"), ApiExplorerSettings(IgnoreApi = true)]
public class ReportsController : ControllerBase
{
    /*
     * Static Report Start
     */
    private List<ReportGroupingView> GetGroupSummaryRecurse(string[] grouping, int groupIndex, int?[] objectIds, List<ReportGroupTicketView> ticketList, bool includeTickets)
    {
        // First entry of objectIds, or null when the array is null or empty; the order-line cases
        // match it against line ids, and the day and month cases use it as a date filter.
        int? objectId = objectIds?.FirstOrDefault();

        // Keeps tickets whose origin or destination yard is listed; because objectIds is passed
        // down unchanged, deeper levels reapply the same filter with no further effect, and a
        // non-null empty array leaves no tickets and so an empty result.
        if (objectIds != null)
            ticketList = ticketList.Where(opt => objectIds.Contains(opt.OriginYardId) || objectIds.Contains(opt.DestinationYardId)).ToList();

        // Recursion only goes deeper while grouping.Length > groupIndex + 1, so groupIndex stays
        // in range as long as the first call's index is valid; the name is matched
        // case-insensitively through ToLower and echoed in lower case as ObjectType.
        switch (grouping[groupIndex].ToLower())
        {
            // Groups by origin yard only, so a ticket kept because its destination yard matched
            // still lands under its origin yard; ObjectName is the Zone of the group's first
            // ticket.
            case "yard":
                // Tickets with a null price add nothing to the price sums but still count in the
                // divisor, so prices 300, null and 600 give TotalPrice 900 and AvgTicketPrice 900
                // / 3 = 300; AvgWeightPrice is 0 when the summed weight is 0 or null, otherwise
                // price over weight, e.g. 900 / 300 = 3. Sub-groups are built only from this
                // group's tickets, and the raw tickets are attached only at the last level when
                // includeTickets is set.
                return ticketList.GroupBy(opt => opt.OriginYardId).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Key,
                    ObjectName = ticket.Select(n => n.Zone).FirstOrDefault(),
                    TicketCount = ticket.Count(),
                    TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                    TotalPrice = ticket.Where(opt => opt.TicketPrice != null).Sum(n => n.TicketPrice.Value),
                    AvgTicketPrice = ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                    TotalPriceWithTax = ticket.Where(opt => opt.TicketPriceWithTax != null).Sum(n => n.TicketPriceWithTax.Value),
                    TotalStateFeePrice = ticket.Where(opt => opt.StateFeeTotal != null).Sum(opt => opt.StateFeeTotal.Value),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // ObjectId comes from the first order line of the group's first ticket; price, tax and
            // state-fee totals add only the order lines whose ProductId matches, and TotalWeight
            // skips tickets whose SaleProduct is Cash, the same weight sum serving as the
            // AvgWeightPrice divisor.
            case "product":
                // Tickets are flattened to one row per order line and kept only where the line's
                // ProductId equals the first filter id, then repeated tickets are dropped so a
                // ticket with two matching lines appears once in its group. TicketCount counts
                // distinct TicketId values.
                return ticketList.SelectMany(opt => opt.OrderLines!, (opt, orderLine) => new { opt, orderLine }).Where(g => g.orderLine.ProductId == objectId).Select(g => g.opt).Distinct().GroupBy(opt => opt.ProductName).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Select(g => g.OrderLines!.Select(l => l.ProductId).FirstOrDefault()).FirstOrDefault(),
                    ObjectName = ticket.Key,
                    TicketCount = ticket.Select(n => n.TicketId).Distinct().Count(),
                    TotalWeight = ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0,
                    TotalPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductId == objectId).Sum(n => n.TotalPrice)),
                    AvgTicketPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductId == objectId).Sum(n => n.TotalPrice)) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Sum(n => n.OrderLines!.Where(n => n.ProductId == objectId).Sum(n => n.TotalPrice)) / ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight)) ?? 0,
                    TotalPriceWithTax = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductId == objectId).Sum(n => n.TotalPricePlusTax)),
                    TotalStateFeePrice = ticket.Where(n => n.OrderLines != null && n.OrderLines.Any()).Sum(n => n.OrderLines!.Where(n => n.ProductId == objectId).Sum(n => n.TotalStateFee)),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // Works like the product case but matches order lines on ProductGroupId and groups by
            // ProductGroupName.
            case "productgroup":
                // AvgTicketPrice divides the matching lines' summed TotalPrice by the group's
                // ticket count; e.g. two tickets with matching lines worth 40 and 80 give 120 / 2
                // = 60.
                return ticketList.SelectMany(opt => opt.OrderLines!, (opt, orderLine) => new { opt, orderLine }).Where(g => g.orderLine.ProductGroupId == objectId).Select(g => g.opt).Distinct().GroupBy(opt => opt.ProductGroupName).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Select(g => g.OrderLines!.Select(l => l.ProductGroupId).FirstOrDefault()).FirstOrDefault(),
                    ObjectName = ticket.Key,
                    TicketCount = ticket.Select(opt => opt.TicketId).Distinct().Count(),
                    TotalWeight = ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0,
                    TotalPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductGroupId == objectId).Sum(n => n.TotalPrice)),
                    AvgTicketPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductGroupId == objectId).Sum(n => n.TotalPrice)) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Sum(n => n.OrderLines!.Where(n => n.ProductGroupId == objectId).Sum(n => n.TotalPrice)) / ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight)) ?? 0,
                    TotalPriceWithTax = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductGroupId == objectId).Sum(n => n.TotalPricePlusTax)),
                    TotalStateFeePrice = ticket.Where(n => n.OrderLines != null && n.OrderLines.Any()).Sum(n => n.OrderLines!.Where(n => n.ProductGroupId == objectId).Sum(n => n.TotalStateFee)),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // Works like the product case but matches order lines on ProductTypeId and groups by
            // ProductTypeName.
            case "producttype":
                // The state-fee total skips tickets with a null or empty OrderLines list before
                // summing the TotalStateFee of matching lines.
                return ticketList.SelectMany(opt => opt.OrderLines!, (opt, orderLine) => new { opt, orderLine }).Where(g => g.orderLine.ProductTypeId == objectId).Select(g => g.opt).Distinct().GroupBy(opt => opt.ProductTypeName).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Select(g => g.OrderLines!.Select(l => l.ProductTypeId).FirstOrDefault()).FirstOrDefault(),
                    ObjectName = ticket.Key,
                    TicketCount = ticket.Select(opt => opt.TicketId).Distinct().Count(),
                    TotalWeight = ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0,
                    TotalPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductTypeId == objectId).Sum(n => n.TotalPrice)),
                    AvgTicketPrice = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductTypeId == objectId).Sum(n => n.TotalPrice)) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Sum(n => n.OrderLines!.Where(n => n.ProductTypeId == objectId).Sum(n => n.TotalPrice)) / ticket.Sum(opt => opt.SaleProduct == ProductType.Cash ? 0 : opt.TicketWeight)) ?? 0,
                    TotalPriceWithTax = ticket.Sum(n => n.OrderLines!.Where(n => n.ProductTypeId == objectId).Sum(n => n.TotalPricePlusTax)),
                    TotalStateFeePrice = ticket.Where(n => n.OrderLines != null && n.OrderLines.Any()).Sum(n => n.OrderLines!.Where(n => n.ProductTypeId == objectId).Sum(n => n.TotalStateFee)),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // Zone groups carry only a name, so ObjectId stays null; the totals follow the same
            // rules as the yard case.
            case "zone":
                return ticketList.GroupBy(opt => opt.Zone).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = null,
                    ObjectName = ticket.Key,
                    TicketCount = ticket.Count(),
                    TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                    TotalPrice = ticket.Where(opt => opt.TicketPrice != null).Sum(n => n.TicketPrice.Value),
                    AvgTicketPrice = ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                    TotalPriceWithTax = ticket.Where(opt => opt.TicketPriceWithTax != null).Sum(n => n.TicketPriceWithTax.Value),
                    TotalStateFeePrice = ticket.Where(opt => opt.StateFeeTotal != null).Sum(opt => opt.StateFeeTotal.Value),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // Groups by day of the year taken from RecordCreated; tickets with no RecordCreated
            // share one group whose key is null.
            case "day":
                // With objectId 32 only tickets created on day 32, 1 February, are kept; when
                // objectId is null every ticket passes, including those with a null RecordCreated.
                // ObjectName is the first ticket's creation date formatted MM-dd-yyyy.
                return ticketList.Where(opt => objectId == null || opt.RecordCreated?.DayOfYear == objectId).GroupBy(opt => opt.RecordCreated?.DayOfYear).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Key,
                    ObjectName = ticket.FirstOrDefault()?.RecordCreated?.ToString("MM-dd-yyyy"),
                    AvgTicketPrice = ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                    TicketCount = ticket.Count(),
                    TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                    TotalPrice = ticket.Where(opt => opt.TicketPrice != null).Sum(n => n.TicketPrice.Value),
                    TotalPriceWithTax = ticket.Where(opt => opt.TicketPriceWithTax != null).Sum(n => n.TicketPriceWithTax.Value),
                    TotalStateFeePrice = ticket.Where(opt => opt.StateFeeTotal != null).Sum(opt => opt.StateFeeTotal.Value),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();

            // Groups by month number from RecordCreated; objectId 3 keeps only tickets created in
            // March.
            case "month":
                // ObjectName shows the full MM-dd-yyyy date of the group's first ticket rather
                // than a month label, and ObjectId holds the month number.
                return ticketList.Where(opt => objectId == null || opt.RecordCreated?.Month == objectId).GroupBy(opt => opt.RecordCreated?.Month).Select(ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Key,
                    ObjectName = ticket.FirstOrDefault()?.RecordCreated?.ToString("MM-dd-yyyy"),
                    AvgTicketPrice = ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Count(),
                    AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0 ? 0 : (ticket.Where(n => n.TicketPrice != null).Sum(n => n.TicketPrice.Value) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                    TicketCount = ticket.Count(),
                    TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                    TotalPrice = ticket.Where(opt => opt.TicketPrice != null).Sum(n => n.TicketPrice.Value),
                    TotalPriceWithTax = ticket.Where(opt => opt.TicketPriceWithTax != null).Sum(n => n.TicketPriceWithTax.Value),
                    TotalStateFeePrice = ticket.Where(opt => opt.StateFeeTotal != null).Sum(opt => opt.StateFeeTotal.Value),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(ticket) : null
                }).ToList();
        }

        // A grouping name not listed above returns null despite the non-nullable return type, so
        // the parent's SubGroupSummary becomes null and a top-level caller receives null instead
        // of a list.
        return null!;
    }
    /*
     * Static Report End
     */
}
