/*
 * Serves tenant-scoped ticket, project and project-vehicle report queries for a yard. Each report
 * comes in two forms: a default GET that reads its filters straight from the query string, and an
 * execute GET that binds them as parameters and can also return ticket rows. Each report action
 * opens a LogisticContext for the current tenant in _ctx. It then turns the Timezone header and
 * the startDate/endDate values into whole-day bounds with the offset appended, records the offset
 * on the request context, and passes the SQL-encoded bounds and filters to the matching
 * _Build...Result method, whose output is returned with 200 OK. GetGroupSummaryRecurse rolls
 * ticket rows up level by level, by project, client, vehicle or transfer station, into nested
 * ReportGroupingView summaries holding counts, weights and price totals.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common.Attributes;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Common.Extensions;
using PelraRio.APIModels.Request;
using Microsoft.Net.Http.Headers;
using HandlebarsDotNet.Helpers;
using System;
using PelraRio.Common.Utilities;
using PelraRio.Common;
using Microsoft.AspNetCore.Http;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;

namespace PelraRio.Controllers.Telretia.v2
{
        [Route("api/telretia/v2/{yardid}/[controller]")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ApiController]
        public partial class ReportsController : ControllerBase
        {
            /// <summary>
            /// Data context for the tenant, reassigned at the start of each report action from
            /// _tenantContext.Name, before the result is built. ASP.NET Core creates a controller
            /// instance per request by default, so this field does not carry over from one request
            /// to the next.
            /// </summary>
            private LogisticContext _ctx;

            // Helper methods
            private IList<dynamic> GetGroupSummaryRecurse(string[] grouping, int groupIndex, int?[] objectIds, IList<ReportGroupTicketView> ticket, bool includeTickets)
            {
                // Builds one summary level for the key grouping[groupIndex], matched
                // case-insensitively through ToLower, then recurses for the next key. For grouping
                // ["projects","clients"], this gives project rows whose SubGroupSummary holds
                // client rows built only from that project's tickets. groupIndex must be a valid
                // index into grouping. A key other than the four handled below leaves this level
                // empty. Items are ReportGroupingView instances held as dynamic.
                var list = new List<dynamic>();

                // Each id in objectIds filters the tickets to those with that ProjectId. Because
                // every filtered row shares the id, GroupBy yields at most one group, and an id
                // with no tickets adds nothing. Every element must have a value, since .Value is
                // read. A repeated id adds its group again.
                if (grouping[groupIndex].ToLower() == "projects")
                {
                    foreach (var objectId in objectIds)
                    {
                        // Inside Select, ticket names the IGrouping for one id, not the method's
                        // list, so every aggregate below covers only that group. AvgTicketPrice
                        // divides the sum of non-null prices by the count of all tickets, unpriced
                        // ones included: prices 10, 20 and null give 30 / 3 = 10. The count is
                        // never zero, because GroupBy never yields an empty group. AvgWeightPrice
                        // is 0 when total weight is 0; otherwise it is priced total over total
                        // weight, for example 300 / 12 = 25.
                        list.AddRange(ticket
                            .Where(opt => opt.ProjectId == objectId.Value)
                            .GroupBy(opt => opt.ProjectId)
                            .Select(ticket => new ReportGroupingView
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = ticket.Key,
                                ObjectName = ticket.Select(n => n.ProjectName).FirstOrDefault(),
                                TicketCount = ticket.Count(),
                                TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                                TotalPrice = ticket
                                    .Where(opt => opt.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice),
                                AvgTicketPrice = ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Count(),
                                AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0
                                    ? 0
                                    : (ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                                TotalPriceWithTax = ticket
                                    .Where(opt => opt.TicketPriceWithTax != null)
                                    .Sum(n => (decimal)n.TicketPriceWithTax),
                                TotalStateFeePrice = ticket
                                    .Where(opt => opt.StateFeeTotal != null)
                                    .Sum(opt => (decimal)opt.StateFeeTotal),
                                SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                                Tickets = (includeTickets && grouping.Length <= groupIndex + 1) ? new List<dynamic>(ticket) : null
                            }));
                    }
                }
                else if (grouping[groupIndex].ToLower() == "clients")
                {
                    // Same roll-up as for projects, keyed on ClientId, with ClientName as
                    // ObjectName. The same objectIds array is compared against client ids at this
                    // level.
                    foreach (var objectId in objectIds)
                    {
                        // The next level gets the same objectIds plus this client group's tickets.
                        // Ticket rows are copied into Tickets only at the last grouping level, and
                        // only when includeTickets is true; higher levels carry only totals.
                        list.AddRange(ticket
                            .Where(opt => opt.ClientId == objectId.Value)
                            .GroupBy(opt => opt.ClientId)
                            .Select(ticket => new ReportGroupingView
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = ticket.Key,
                                ObjectName = ticket.Select(n => n.ClientName).FirstOrDefault(),
                                TicketCount = ticket.Count(),
                                TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                                TotalPrice = ticket
                                    .Where(opt => opt.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice),
                                AvgTicketPrice = ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Count(),
                                AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0
                                    ? 0
                                    : (ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                                TotalPriceWithTax = ticket
                                    .Where(opt => opt.TicketPriceWithTax != null)
                                    .Sum(n => (decimal)n.TicketPriceWithTax),
                                TotalStateFeePrice = ticket
                                    .Where(opt => opt.StateFeeTotal != null)
                                    .Sum(opt => (decimal)opt.StateFeeTotal),
                                SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                                Tickets = (includeTickets && grouping.Length <= groupIndex + 1) ? new List<dynamic>(ticket) : null
                            }));
                    }
                }
                else if (grouping[groupIndex].ToLower() == "vehicles")
                {
                    // Same roll-up keyed on VehicleId, with the vehicle's LicensePlate as
                    // ObjectName. The objectIds array is compared against vehicle ids here.
                    foreach (var objectId in objectIds)
                    {
                        // Null TicketPrice, TicketPriceWithTax and StateFeeTotal values are
                        // filtered out before each sum, so the decimal casts only ever see values.
                        // A group whose prices are all null totals 0.
                        list.AddRange(ticket
                            .Where(opt => opt.VehicleId == objectId.Value)
                            .GroupBy(opt => opt.VehicleId)
                            .Select(ticket => new ReportGroupingView
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = ticket.Key,
                                ObjectName = ticket.Select(n => n.LicensePlate).FirstOrDefault(),
                                TicketCount = ticket.Count(),
                                TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                                TotalPrice = ticket
                                    .Where(opt => opt.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice),
                                AvgTicketPrice = ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Count(),
                                AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0
                                    ? 0
                                    : (ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                                TotalPriceWithTax = ticket
                                    .Where(opt => opt.TicketPriceWithTax != null)
                                    .Sum(n => (decimal)n.TicketPriceWithTax),
                                TotalStateFeePrice = ticket
                                    .Where(opt => opt.StateFeeTotal != null)
                                    .Sum(opt => (decimal)opt.StateFeeTotal),
                                SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                                Tickets = (includeTickets && grouping.Length <= groupIndex + 1) ? new List<dynamic>(ticket) : null
                            }));
                    }
                }
                else if (grouping[groupIndex].ToLower() == "transfer-stations")
                {
                    // Same roll-up keyed on ZoneID. No ObjectName is assigned, so these rows keep
                    // whatever ObjectName ReportGroupingView starts with, and the sort below does
                    // not order them by name.
                    foreach (var objectId in objectIds)
                    {
                        // Like the other levels, the recursion is only entered when a further
                        // grouping key exists. A one-key grouping array therefore ends here with
                        // SubGroupSummary null.
                        list.AddRange(ticket
                            .Where(opt => opt.ZoneID == objectId.Value)
                            .GroupBy(opt => opt.ZoneID)
                            .Select(ticket => new ReportGroupingView
                            {
                                ObjectType = grouping[groupIndex].ToLower(),
                                ObjectId = ticket.Key,
                                TicketCount = ticket.Count(),
                                TotalWeight = ticket.Sum(n => n.TicketWeight) ?? 0,
                                TotalPrice = ticket
                                    .Where(opt => opt.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice),
                                AvgTicketPrice = ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Count(),
                                AvgWeightPrice = (ticket.Sum(n => n.TicketWeight) ?? 0) == 0
                                    ? 0
                                    : (ticket
                                    .Where(n => n.TicketPrice != null)
                                    .Sum(n => (decimal)n.TicketPrice) / ticket.Sum(n => n.TicketWeight)) ?? 0,
                                TotalPriceWithTax = ticket
                                    .Where(opt => opt.TicketPriceWithTax != null)
                                    .Sum(n => (decimal)n.TicketPriceWithTax),
                                TotalStateFeePrice = ticket
                                    .Where(opt => opt.StateFeeTotal != null)
                                    .Sum(opt => (decimal)opt.StateFeeTotal),
                                SubGroupSummary = grouping.Length > groupIndex + 1 ? GetGroupSummaryRecurse(grouping, groupIndex + 1, objectIds, ticket.ToList(), includeTickets) : null,
                                Tickets = (includeTickets && grouping.Length <= groupIndex + 1) ? new List<dynamic>(ticket) : null
                            }));
                    }
                }

                // Sorts this level by ObjectName through dynamic dispatch on the view objects.
                // Each recursive call sorts its own SubGroupSummary, so every level of the tree is
                // ordered on its own.
                return list.OrderBy(opt => opt.ObjectName).ToList();
            }

            #region Data Explorer

            [HttpGet("execute-query", Name = "DataExplorerReportQueryExecute")]
            public IActionResult GetDataExplorerReport([FromRoute] int yardId, string datasetKey, string query)
            {
                return null;
            }

            #endregion

            #region Ticket

            /// <summary>
            /// Default ticket report. Filters come from the raw query keys ticket_type, projectId,
            /// clientId, vehicleId, zoneId, weight_images, plate_image, carrierId, materialId,
            /// createdByUserId, regionId and groupBy. The production yard is the route yardId, and
            /// ticket rows are never included.
            /// </summary>
            [HttpGet("ticket-query", Name = "TicketReportQueryDefault")]
            public IActionResult GetTicketReport([FromRoute] int yardId)
            {
                // The tenant's context is opened first, so it is in place before the result is
                // built.
                _ctx = new LogisticContext(_tenantContext.Name);

                // Both bounds start null and stay null unless the conditions below succeed. The
                // builder then receives null rather than an encoded string.
                string startDate = null;
                string endDate = null;
                // The Timezone header is read as the client's UTC offset in minutes, and only its
                // first value is used. If it is missing or not an integer, both date bounds stay
                // null and the date filters are dropped, even when the query supplies startDate or
                // endDate.
                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // startDate is only built when the query has a non-empty startDate and the header
                // parses as an int.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    // Stores the offset on _requestContext so later steps of the same request can
                    // read it.
                    _requestContext.UtcOffsetMinutes = intTimeZone;

                    // Builds the start of the day: the query date, then T00:00:00.000, a literal
                    // plus sign, and the text that _GetHoursAndMinutesFromOffSet produces from the
                    // offset minutes. A header of 60 is passed as a one-hour TimeSpan.
                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // The header is parsed again here, with the same result as above. endDate is only
                // built when the query has a non-empty endDate.
                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    // T23:59:59.000 makes the end bound cover the whole last day, so a single-day
                    // query spans from midnight to one second before the next midnight.
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // The first argument is an empty array. The dates go through SqlEncode, and the
                // null-conditional skips that call when a bound is null.
                var record = _BuildTicketResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                ticketTypes: Request.Query["ticket_type"],
                                                projectIds: Request.Query["projectId"],
                                                clientIds: Request.Query["clientId"],
                                                vehicleIds: Request.Query["vehicleId"],
                                                zoneIds: Request.Query["zoneId"],
                                                weightImageStatuses: Request.Query["weight_images"],
                                                plateImageStatuses: Request.Query["plate_image"],
                                                productionYardId: yardId,
                                                primaryCarrierId: Request.Query["carrierId"],
                                                materialId: Request.Query["materialId"],
                                                createdByUserId: Request.Query["createdByUserId"],
                                                regionId: Request.Query["regionId"],
                                                includeTickets: false,
                                                groupBy: Request.Query["groupBy"]
                    );

                // Wraps whatever the builder returns in a 200 OK response.
                return Ok(record);
            }

            /// <summary>
            /// Execute form of the ticket report, with filters bound from the query string by name.
            /// Unlike the default route, productionYardId comes from its own query parameter and
            /// defaults to 0 when absent; the route yardId is not passed to the builder.
            /// includeTickets can be set directly or switched on by the query text.
            /// </summary>
            [HttpGet("ticket-query-execute", Name = "TicketReportQueryExecute")]
            public IActionResult GetTicketreport([FromRoute] int yardId, string datasetKey, string query, 
                                                string startDate = null,
                                                string endDate = null,
                                                string ticket_type = null,
                                                string projectId = null,
                                                string clientId = null,
                                                string vehicleId = null,
                                                string zoneId = null,
                                                string weight_images = null,
                                                string plate_image = null,
                                                int productionYardId = 0,
                                                string carrierId = null,
                                                string materialId = null,
                                                string createdByUserId = null,
                                                string regionId = null,
                                                bool includeTickets = false,
                                                string groupBy = null
                )
            {
                // Opens the tenant's context before anything else, as the default route does.
                _ctx = new LogisticContext(_tenantContext.Name);

                // Same header rule as the default route: the offset is taken in minutes from the
                // first Timezone value.
                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // Replaces the bound startDate only when the header parses. Otherwise the bound
                // value is passed on unchanged, without the day-start time or offset that would be
                // appended here.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;

                    // The raw Request.Query value is used rather than the bound parameter, though
                    // both come from the same startDate key.
                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // If this condition fails, the bound endDate is kept unchanged, just as startDate
                // is.
                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    // Gives the end-of-day bound, using the same offset text as the start bound.
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // Turns on includeTickets when the query text ends with "tickets"
                // (case-insensitive under the current culture) after trailing semicolons are
                // trimmed. For example, "... tickets;;" qualifies, while "... tickets ;" does not,
                // because the space stays after trimming. A true includeTickets from binding is
                // never turned off here.
                if (!String.IsNullOrEmpty(query) && query.TrimEnd(';').EndsWith("tickets", StringComparison.CurrentCultureIgnoreCase))
                {
                    includeTickets = true;
                }


                // Same builder as the default route, fed with the bound or rewritten values
                // instead of raw query keys.
                var record = _BuildTicketResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                ticketTypes: ticket_type,
                                                projectIds: projectId,
                                                clientIds: clientId,
                                                vehicleIds: vehicleId,
                                                zoneIds: zoneId,
                                                weightImageStatuses: weight_images,
                                                plateImageStatuses: plate_image,
                                                productionYardId: productionYardId,
                                                primaryCarrierId: carrierId,
                                                materialId: materialId,
                                                createdByUserId: createdByUserId,
                                                regionId: regionId,
                                                includeTickets: includeTickets,
                                                groupBy: groupBy
                    );

                // The built record is returned with 200 OK.
                return Ok(record);
            }

            #endregion

            #region Project

            /// <summary>
            /// Default project report. Filters come from the query keys project_type, projectId,
            /// clientId, carrierCompanyId, productId, regionId and groupBy. The production yard is
            /// the route yardId, and ticket rows are never included.
            /// </summary>
            [HttpGet("project-query", Name = "ProjectReportQueryDefault")]
            public IActionResult GetProjectReport([FromRoute] int yardId)
            {
                // Opens the tenant's context before the bounds are built.
                _ctx = new LogisticContext(_tenantContext.Name);

                string startDate = null;
                string endDate = null;
                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // Same date handling as the ticket report: without a numeric Timezone header, both
                // bounds stay null and no date filter reaches the builder.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;

                    // Start of day with the offset appended, and the offset recorded on
                    // _requestContext just above.
                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    // End of day at T23:59:59.000 with the same offset text.
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // The project builder takes projectType and carrierCompanyId in place of the
                // ticket-specific filters. Dates are SqlEncoded only when present.
                var record = _BuildProjectsResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                projectType: Request.Query["project_type"],
                                                projectIds: Request.Query["projectId"],
                                                clientIds: Request.Query["clientId"],
                                                productionYardId: yardId,
                                                carrierCompanyId: Request.Query["carrierCompanyId"],
                                                productIds: Request.Query["productId"],
                                                regionId: Request.Query["regionId"],
                                                includeTickets: false,
                                                groupBy: Request.Query["groupBy"]
                    );

                // The built record is returned with 200 OK.
                return Ok(record);
            }

            /// <summary>
            /// Execute form of the project report. productionYardId is a query parameter that
            /// defaults to 0, not the route yardId. Filters are bound by name from the query
            /// string.
            /// </summary>
            [HttpGet("project-query-execute", Name = "ProjectReportQueryExecute")]
            public IActionResult GetProjectreport([FromRoute] int yardId, string datasetKey, string query,
                                                string startDate = null,
                                                string endDate = null,
                                                string project_type = null,
                                                string projectId = null,
                                                string clientId = null,
                                                int productionYardId = 0,
                                                string carrierCompanyId = null,
                                                string productId = null,
                                                string regionId = null,
                                                bool includeTickets = false,
                                                string groupBy = null
                )
            {
                // Opens the tenant's context before anything else.
                _ctx = new LogisticContext(_tenantContext.Name);

                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // The bound startDate is replaced only when the header offset parses; otherwise it
                // is passed on exactly as given.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;

                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    // End bound rewritten under the same header condition; otherwise the bound
                    // endDate is passed through unchanged.
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // Same trailing-"tickets" rule as the ticket execute route: a query ending in
                // tickets, after trimming semicolons, forces ticket rows into the result.
                if (!String.IsNullOrEmpty(query) && query.TrimEnd(';').EndsWith("tickets", StringComparison.CurrentCultureIgnoreCase))
                {
                    includeTickets = true;
                }


                // Passes the bound or rewritten values to the same builder that the default
                // project route uses.
                var record = _BuildProjectsResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                projectType: project_type,
                                                projectIds: projectId,
                                                clientIds: clientId,
                                                productionYardId: productionYardId,
                                                carrierCompanyId: carrierCompanyId,
                                                productIds: productId,
                                                regionId: regionId,
                                                includeTickets: includeTickets,
                                                groupBy: groupBy
                    );

                // The built record is returned with 200 OK.
                return Ok(record);
            }

            #endregion

            #region Project-Vehicle

            /// <summary>
            /// Default project-vehicle report. It uses the same query keys as the project report,
            /// except that vehicleId replaces carrierCompanyId. The route yardId is the production
            /// yard, and no ticket rows are included.
            /// </summary>
            [HttpGet("project-vehicle-query", Name = "ProjectVehicleReportQueryDefault")]
            public IActionResult GetProjectvehicleReport([FromRoute] int yardId)
            {
                // Opens the tenant's context before the bounds are built.
                _ctx = new LogisticContext(_tenantContext.Name);

                string startDate = null;
                string endDate = null;
                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // Without a numeric Timezone header, both bounds stay null and any supplied dates
                // are ignored.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;

                    // Start of day with the offset appended. The offset is stored on
                    // _requestContext just above.
                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // Only vehicleIds distinguishes this builder call from the project one. Dates are
                // SqlEncoded only when present.
                var record = _BuildProjectVehiclesResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                projectType: Request.Query["project_type"],
                                                projectIds: Request.Query["projectId"],
                                                clientIds: Request.Query["clientId"],
                                                productionYardId: yardId,
                                                vehicleIds: Request.Query["vehicleId"],
                                                productIds: Request.Query["productId"],
                                                regionId: Request.Query["regionId"],
                                                includeTickets: false,
                                                groupBy: Request.Query["groupBy"]
                    );

                // The built record is returned with 200 OK.
                return Ok(record);
            }

            /// <summary>
            /// Execute form of the project-vehicle report. productionYardId comes from the query
            /// and defaults to 0, and includeTickets can be bound directly.
            /// </summary>
            [HttpGet("project-vehicle-query-execute", Name = "ProjectVehicleReportQueryExecute")]
            public IActionResult GetProjectvehiclereport([FromRoute] int yardId, string datasetKey, string query,
                                                string startDate = null,
                                                string endDate = null,
                                                string project_type = null,
                                                string projectId = null,
                                                string clientId = null,
                                                int productionYardId = 0,
                                                string vehicleId = null,
                                                string productId = null,
                                                string regionId = null,
                                                bool includeTickets = false,
                                                string groupBy = null
                )
            {
                // Opens the tenant's context before anything else.
                _ctx = new LogisticContext(_tenantContext.Name);

                var timeZone = Request.Headers["Timezone"].FirstOrDefault();
                var intTimeZone = 0;

                // Rewrites the bound startDate only when the header parses; otherwise the raw
                // bound value goes to the builder.
                if (!String.IsNullOrEmpty(Request.Query["startDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    startDate = Request.Query["startDate"] + "T00:00:00.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // The end bound follows the same rule, with a T23:59:59.000 time.
                if (!String.IsNullOrEmpty(Request.Query["endDate"]) && timeZone != null && int.TryParse(timeZone, out intTimeZone))
                {
                    _requestContext.UtcOffsetMinutes = intTimeZone;
                    endDate = Request.Query["endDate"] + "T23:59:59.000" + "+" + _GetHoursAndMinutesFromOffSet(TimeSpan.FromMinutes(intTimeZone));
                }

                // A query text ending in tickets, after trailing semicolons are removed, switches
                // includeTickets on. The check ignores case.
                if (!String.IsNullOrEmpty(query) && query.TrimEnd(';').EndsWith("tickets", StringComparison.CurrentCultureIgnoreCase))
                {
                    includeTickets = true;
                }


                // Calls the same builder as the default project-vehicle route, with the bound or
                // rewritten values.
                var record = _BuildProjectVehiclesResult(new string[] { },
                                                startDate: startDate?.SqlEncode(),
                                                endDate: endDate?.SqlEncode(),
                                                projectType: project_type,
                                                projectIds: projectId,
                                                clientIds: clientId,
                                                productionYardId: productionYardId,
                                                vehicleIds: vehicleId,
                                                productIds: productId,
                                                regionId: regionId,
                                                includeTickets: includeTickets,
                                                groupBy: groupBy
                    );

                // The built record is returned with 200 OK.
                return Ok(record);
            }

            #endregion
        }
}
