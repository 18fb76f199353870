/*
 * Turns a flat list of report tickets into a tree of grouped summaries, with one tree level per
 * entry in the requested grouping order. A single recursive method handles each level. It picks
 * that level's grouping key, can narrow the tickets to one id, groups them, and calls itself with
 * each group's tickets for the next level. The product-based levels work from individual order
 * lines. They fold repeated tickets back into one view per ticket that keeps only the matching
 * lines, and they add weight, price and tax totals. Tickets are attached only at the deepest
 * level, and only when the caller asks for them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using Swashbuckle.AspNetCore.Annotations;
using PelraRio.APIModels.Request;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Cors;
using System.Linq.Expressions;
using PelraRio.Security;
using Microsoft.OpenApi.Writers;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;

namespace PelraRio.Controllers.Telretia.v2
{
    public partial class ReportsController : ControllerBase
    {
		/// <summary>
		/// grouping lists level names in order, such as "clients" then "products", and groupIndex
		/// is the level being built. objectIds holds an optional id per level that restricts that
		/// level to one object. Each node gets its group key, the lower-cased level name, a display
		/// name and a ticket count. Above the last level, a node also gets the nodes built from its
		/// own tickets.
		/// </summary>
		private List<ReportGroupingView> GetGroupSummaryRecurse(string[] grouping, int groupIndex, int?[] objectIds, List<ReportGroupTicketView> tickets, bool includeTickets)
        {
            // Returns null when no grouping is given or groupIndex lies beyond its length. The
            // recursive calls below step to groupIndex + 1 only while that index is still inside
            // the array.
            if (grouping == null || grouping.Length < groupIndex)
                return null;
            // An id applies only when objectIds has an entry at this level. A shorter or empty
            // array, or a null entry, leaves this level unfiltered.
            int? objectId = null;
            if (objectIds != null && objectIds.Length != 0 && objectIds.Length > groupIndex)
                objectId = objectIds[groupIndex];

            List<ReportGroupingView> groupSummary = null;

            // Level names are matched case-insensitively through ToLower. A name that matches no
            // case leaves groupSummary null, so the caller gets null for this level.
            switch (grouping[groupIndex].ToLower())
            {
                // The id-based levels share one pattern: filter by the optional id, group by the
                // key, and take the display name from the first ticket in each group. These levels
                // set no weight or price totals.
                case "projects":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.ProjectId == objectId.Value).ToList();

                    // Above the last level, SubGroupSummary holds the recursion on this group's
                    // tickets and Tickets is an empty list. At the last level, SubGroupSummary is
                    // null and Tickets holds the group's tickets only when includeTickets is set.
                    // With grouping ["projects","clients"], each project node gets client nodes,
                    // and those client nodes carry the tickets.
                    groupSummary = tickets.GroupBy(ticket => ticket.ProjectId).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.FirstOrDefault()?.ProjectName,
                        SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets): null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(m) : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // Same shape as projects, keyed on ClientId with ClientName as the display name.
                case "clients":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.ClientId == objectId.Value).ToList();

                    groupSummary = tickets.GroupBy(m => m.ClientId).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.FirstOrDefault()?.ClientName,
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1
                            ? new List<object>(m)
                            : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // Same shape, keyed on VehicleId with VehicleName as the display name.
                case "vehicles":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.VehicleId == objectId.Value).ToList();

                    groupSummary = tickets.GroupBy(m => m.VehicleId).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.FirstOrDefault()?.VehicleName,
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1
                            ? new List<object>(m)
                            : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // Same shape, keyed on ZoneID with ZoneName as the display name.
                case "zones":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.ZoneID == objectId.Value).ToList();

                    groupSummary = tickets.GroupBy(m => m.ZoneID).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.FirstOrDefault()?.ZoneName,
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1
                            ? new List<object>(m)
                            : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // Products are grouped through order lines rather than tickets, so one ticket can
                // land in several product groups.
                case "products":
                    groupSummary = new List<ReportGroupingView>();

                    // Each pair holds a ticket and one of its order lines, so a ticket with three
                    // lines yields three pairs.
                    var _products = tickets.SelectMany(_tickets => _tickets.OrderLines,
                                                       (ticket, orderLine) => new { ticket, orderLine });

                    // The optional id filters order lines by product, which also drops every
                    // ticket that has no line of that product.
                    if (objectId.HasValue)
                        _products = _products.Where(obj => obj.orderLine.ProductId == objectId.Value);

                    var groups = _products.GroupBy(obj => obj.orderLine.ProductId);

                    foreach (var groupEntry in groups)
                    {
                        // One new view is built per pair. A ticket with two lines of this product
                        // therefore appears twice here until the loop below removes the repeat.
                        List<ReportGroupTicketView> groupTickets = groupEntry.Select(g => g.ticket).ToList()
                            .ConvertAll<ReportGroupTicketView>(t => new ReportGroupTicketView(t));
                        var addedTickets = new List<int>();
                        var addedOrderLines = new List<OrderLineSlimView>();

                        // Walking from the end lets RemoveAt drop an entry without shifting the
                        // indices still to visit, and the last occurrence of each TicketId is the
                        // one kept. For a group holding ticket 7 twice, index 1 is kept and
                        // trimmed, then index 0 is removed as a repeat.
                        int tIndex = groupTickets.Count - 1;
                        while (tIndex >= 0)
                        {
                            if (addedTickets.Any(id => id == groupTickets[tIndex].TicketId))
                                groupTickets.RemoveAt(tIndex);
                            else
                            {
                                // The kept view's order lines are cut down to this product's
                                // lines. Those lines feed both the totals and the tickets passed
                                // to the next level. If the view carries lines A and B of product
                                // 3 and line C of product 5, group 3 keeps A and B once, not
                                // twice.
                                groupTickets[tIndex].OrderLines = groupTickets[tIndex].OrderLines.Where(ol => ol.ProductId == groupEntry.Key).ToList();

                                addedTickets.Add(groupTickets[tIndex].TicketId);
                                addedOrderLines.AddRange(groupTickets[tIndex].OrderLines);
                            }
                            tIndex--;
                        }

                        // Lines without a net weight count as zero in the total weight.
                        decimal totalWeight = addedOrderLines.Sum(ol => ol.NetWeight ?? 0);

                        // TicketCount counts distinct ticket ids among the group's pairs. Every
                        // group has at least one pair, and the first entry walked is always kept,
                        // so the ticket average never divides by zero. The weight average divides
                        // by 1 when the total weight is zero, which makes it equal the total
                        // price: 300 over a weight of 150 gives 2, and over a weight of 0 gives
                        // 300. The tax total multiplies each amount by 1 + VAT/100, so a line of
                        // 200 at 25 percent contributes 250.
                        groupSummary.Add(
                            new ReportGroupingView()
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = groupEntry.Key,
                                ObjectName = groupEntry.FirstOrDefault()?.orderLine.ProductName,
                                TicketCount = groupEntry.Select(g => g.ticket.TicketId).Distinct().Count(),
                                TotalWeight = totalWeight,
                                TotalPrice = addedOrderLines.Sum(ol => ol.BaseAmount) ?? 0,
                                AvgTicketPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (decimal)groupTickets.Count()) ?? 0,
                                AvgWeightPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (totalWeight == decimal.Zero ? decimal.One : totalWeight)) ?? 0,
                                TotalPriceWithTax = addedOrderLines.Sum(ol => ol.BaseAmount * (1 + (ol.Vatpercent / 100))) ?? 0,
                                SubGroupSummary = grouping.Length > groupIndex + 1
                                    ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, groupTickets, includeTickets)
                                    : null,
                                Tickets = includeTickets && grouping.Length <= groupIndex + 1
                                    ? new List<object>(groupTickets)
                                    : new List<object>(),
                            });
                    }

                    break;
                // Same line-based procedure as products, keyed on ProductTypeId with ProductType
                // as the display name.
                case "producttypes":
                    groupSummary = new List<ReportGroupingView>();

                    var _prods = tickets.SelectMany(_tickets => _tickets.OrderLines,
                                                       (ticket, orderLine) => new { ticket, orderLine });

                    if (objectId.HasValue)
                        _prods = _prods.Where(obj => obj.orderLine.ProductTypeId == objectId.Value);

                    var prodGroups = _prods.GroupBy(obj => obj.orderLine.ProductTypeId);

                    foreach (var groupEntry in prodGroups)
                    {
                        List<ReportGroupTicketView> groupTickets = groupEntry.Select(g => g.ticket).ToList()
                            .ConvertAll<ReportGroupTicketView>(t => new ReportGroupTicketView(t));
                        var addedTickets = new List<int>();
                        var addedOrderLines = new List<OrderLineSlimView>();

                        int tIndex = groupTickets.Count - 1;
                        while (tIndex >= 0)
                        {
                            if (addedTickets.Any(id => id == groupTickets[tIndex].TicketId))
                                groupTickets.RemoveAt(tIndex);
                            else
                            {
                                // As with products, only lines of this product type stay on the
                                // kept view, so the tickets handed to the next level carry only
                                // those lines.
                                groupTickets[tIndex].OrderLines = groupTickets[tIndex].OrderLines.Where(ol => ol.ProductTypeId == groupEntry.Key).ToList();

                                addedTickets.Add(groupTickets[tIndex].TicketId);
                                addedOrderLines.AddRange(groupTickets[tIndex].OrderLines);
                            }
                            tIndex--;
                        }

                        decimal totalWeight = addedOrderLines.Sum(ol => ol.NetWeight ?? 0);

                        groupSummary.Add(
                            new ReportGroupingView()
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = groupEntry.Key,
                                ObjectName = groupEntry.FirstOrDefault()?.orderLine.ProductType,
                                TicketCount = groupEntry.Select(g => g.ticket.TicketId).Distinct().Count(),
                                TotalWeight = totalWeight,
                                TotalPrice = addedOrderLines.Sum(ol => ol.BaseAmount) ?? 0,
                                AvgTicketPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (decimal)groupTickets.Count()) ?? 0,
                                AvgWeightPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (totalWeight == decimal.Zero ? decimal.One : totalWeight)) ?? 0,
                                TotalPriceWithTax = addedOrderLines.Sum(ol => ol.BaseAmount * (1 + (ol.Vatpercent / 100))) ?? 0,
                                SubGroupSummary = grouping.Length > groupIndex + 1
                                    ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, groupTickets, includeTickets)
                                    : null,
                                Tickets = includeTickets && grouping.Length <= groupIndex + 1
                                    ? new List<object>(groupTickets)
                                    : new List<object>(),
                            });
                    }


                    break;
                // Same line-based procedure again, keyed on ProductGroupId with ProductGroup as
                // the display name.
                case "productgroups":
                    groupSummary = new List<ReportGroupingView>();

                    var _productGroups = tickets.SelectMany(_tickets => _tickets.OrderLines,
                                                       (ticket, orderLine) => new { ticket, orderLine });

                    if (objectId.HasValue)
                        _productGroups = _productGroups.Where(obj => obj.orderLine.ProductGroupId == objectId.Value);

                    var _groups = _productGroups.GroupBy(obj => obj.orderLine.ProductGroupId);

                    foreach (var groupEntry in _groups)
                    {
                        List<ReportGroupTicketView> groupTickets = groupEntry.Select(g => g.ticket).ToList()
                            .ConvertAll<ReportGroupTicketView>(t => new ReportGroupTicketView(t));
                        var addedTickets = new List<int>();
                        var addedOrderLines = new List<OrderLineSlimView>();

                        int tIndex = groupTickets.Count - 1;
                        while (tIndex >= 0)
                        {
                            if (addedTickets.Any(id => id == groupTickets[tIndex].TicketId))
                                groupTickets.RemoveAt(tIndex);
                            else
                            {
                                // The trimmed lines become the kept ticket's only lines, so a
                                // later product or product type level under this group regroups
                                // just these lines.
                                groupTickets[tIndex].OrderLines = groupTickets[tIndex].OrderLines.Where(ol => ol.ProductGroupId == groupEntry.Key).ToList();

                                addedTickets.Add(groupTickets[tIndex].TicketId);
                                addedOrderLines.AddRange(groupTickets[tIndex].OrderLines);
                            }
                            tIndex--;
                        }

                        decimal totalWeight = addedOrderLines.Sum(ol => ol.NetWeight ?? 0);

                        groupSummary.Add(
                            new ReportGroupingView()
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = groupEntry.Key,
                                ObjectName = groupEntry.FirstOrDefault()?.orderLine.ProductGroup,
                                TicketCount = groupEntry.Select(g => g.ticket.TicketId).Distinct().Count(),
                                TotalWeight = totalWeight,
                                TotalPrice = addedOrderLines.Sum(ol => ol.BaseAmount) ?? 0,
                                AvgTicketPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (decimal)groupTickets.Count()) ?? 0,
                                AvgWeightPrice = (addedOrderLines.Sum(ol => ol.BaseAmount) / (totalWeight == decimal.Zero ? decimal.One : totalWeight)) ?? 0,
                                TotalPriceWithTax = addedOrderLines.Sum(ol => ol.BaseAmount * (1 + (ol.Vatpercent / 100))) ?? 0,
                                SubGroupSummary = grouping.Length > groupIndex + 1
                                    ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, groupTickets, includeTickets)
                                    : null,
                                Tickets = includeTickets && grouping.Length <= groupIndex + 1
                                    ? new List<object>(groupTickets)
                                    : new List<object>(),
                            });
                    }

                    break;
                // Groups by the Custom2 text itself: the key becomes the display name and ObjectId
                // is fixed at 0. objectIds is not applied at this level, though it is still passed
                // down to deeper levels.
                case "custom2":
                    groupSummary = tickets.GroupBy(m => m.Custom2).Select(m => new ReportGroupingView()
                    {
                        ObjectId = 0,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.Key,
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1
                            ? new List<object>(m)
                            : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // The optional id is read as a day-of-year number from 1 to 366. Tickets without a
                // creation time are dropped only when that id is present.
                case "day":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.RecordCreated.HasValue && m.RecordCreated.Value.DayOfYear == objectId.Value).ToList();

                    // DayOfYear carries no year, so tickets from the same day number in different
                    // years share one group. Tickets without a creation time form a group with a
                    // null id and an empty name. The weekday name comes from the group's first
                    // ticket and follows the current culture.
                    groupSummary = tickets.GroupBy(m => m.RecordCreated.HasValue ? m.RecordCreated.Value.DayOfYear : (int?)null).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.Key.HasValue ? m.ToList()[0].RecordCreated.Value.ToString("dddd") : "",
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1
                            ? new List<object>(m)
                            : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
                // The optional id is a month number from 1 to 12, matched in any year.
                case "month":
                    if (objectId.HasValue)
                        tickets = tickets.Where(m => m.RecordCreated.HasValue && m.RecordCreated.Value.Month == objectId.Value).ToList();

                    // The key pairs month with year, so the same month in two years gives two
                    // nodes that both have the month number as ObjectId. The name is formatted
                    // from the first day of that month in the current culture. Tickets without a
                    // creation time share one node with a null id and an empty name.
                    groupSummary = tickets.GroupBy(m => new { month = m.RecordCreated.HasValue ? (int?)m.RecordCreated.Value.Month : (int?)null, year = m.RecordCreated.HasValue ? (int?)m.RecordCreated.Value.Year : (int?)null }).Select(m => new ReportGroupingView()
                    {
                        ObjectId = m.Key.month,
                        ObjectType = grouping[groupIndex].ToLower(),
                        ObjectName = m.Key.month.HasValue ? new DateTime(m.Key.year.Value, m.Key.month.Value, 1).ToString("MMMM") : "",
                        SubGroupSummary = grouping.Length > groupIndex + 1
                            ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, m.ToList(), includeTickets)
                            : null,
                        Tickets = includeTickets && grouping.Length <= groupIndex + 1 ? new List<object>(m) : new List<object>(),
                        TicketCount = m.Count()
                    }).ToList();
                    break;
            }

            // Null when the level name matched no case. Otherwise there is one node per distinct
            // key, which is an empty list when filtering left no tickets.
            return groupSummary;
        }
    }
}
