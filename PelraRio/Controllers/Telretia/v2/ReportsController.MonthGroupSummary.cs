/*
 * Rolls a list of report tickets up into one summary row per calendar month, with a ticket count,
 * weight and price totals, and averages. The grouping array sets the levels. After the month
 * level, the method calls itself on each month's tickets with the next index, so nested
 * SubGroupSummary lists follow the array order. Only the deepest level carries the raw tickets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Models;
using PelraRio.EntityGraph;
using PelraRio.EntityGraph.BOs;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.WorldTare;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/scaleit/v2/{yardid}/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]

    public partial class ReportsController : ControllerBase
    {
        private List<ReportGroupingView> GetGroupSummaryRecurse(string[] grouping, int groupIndex, int?[] objectIds, List<ReportGroupTicketView> tickets, bool includeTickets = false)

        {
            // Groups are keyed on month and year together, yet ObjectId holds only the month, so
            // March of two different years gives two rows with the same ObjectId. AvgTicketPrice
            // divides the priced total by every ticket in the group: prices 10, none and 20 give
            // 30 / 3 = 10.
            return tickets.GroupBy(x => new { x.Month, x.Year }).Select(
                ticket => new ReportGroupingView
                {
                    ObjectType = grouping[groupIndex].ToLower(),
                    ObjectId = ticket.Key.Month,
                    ObjectName = ticket.FirstOrDefault()?.RecordCreated?.ToString("MMMM, yyyy"),
                    TicketCount = ticket.Count(),
                    TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                    TotalPrice = ticket.Where(opt => opt.TicketPrice.HasValue).Sum(n => n.TicketPrice.Value),
                    AvgTicketPrice = ticket.Where(n => n.TicketPrice.HasValue).Sum(n => n.TicketPrice.Value) / ticket.Count(),
                    AvgWeightPrice = ticket.Sum(n => n.TicketWeight) != 0 ? ticket.Where(n => n.TicketPrice.HasValue).Sum(n => n.TicketPrice.Value) / ticket.Sum(n => n.TicketWeight) ?? 0 : 0,
                    TotalPriceWithTax = ticket.Where(opt => opt.TicketPriceWithTax.HasValue).Sum(n => n.TicketPriceWithTax.Value),
                    TotalStateFeePrice = ticket.Where(opt => opt.StateFeeTotal.HasValue).Sum(opt => opt.StateFeeTotal.Value),
                    SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                    Tickets = includeTickets && (grouping.Length <= groupIndex + 1) ? new List<Object>(ticket) : null
                }).ToList();
        }
    }
}
