/*
 * Serves four GET report endpoints over tickets, each built the same way. Each one builds a fixed
 * preferences dictionary and turns it into a permitted department set. It passes that set and an
 * optional date range to a ScaleitReports_BL query, then wraps the result in a Response envelope.
 * A null result, or for three endpoints an empty one, becomes a 400 with a no-data error instead
 * of an empty 200. The results are then shaped per endpoint: revenue is cut down to the first
 * row's two totals, the breakdowns are reshaped row by row, and client tickets are grouped with a
 * synthetic "No Client" group at the end.
 */
using EntityGraphQL;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.API_Models;
using PelraRio.Common;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using ScaleitMVC.BL.BO;

namespace PelraRio.Controllers.Telretia
{
    #nullable enable
    [Route("api/scaleit/v1/reports")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [FormatFilter]
    [Produces("application/json")]
    public partial class ScaleitReportsController : Controller
    {
        [HttpGet("tickets/revenue")]
        [ProducesResponseType(typeof(IEnumerable<object>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult ReportTotalRevenueByDate(DateTime? dateFrom, DateTime? dateTo, bool? isUsasInvoice)
        {
            // isUsasInvoice is nullable only so a missing value gives this 400 with a message; the
            // (bool) cast further down depends on this check having passed.
            if (isUsasInvoice == null)
            {
                return BadRequest(new Response
                {
                    Message = HttpResponseMessages.BadRequest.GetDescription(),
                    Success = false,
                    Data = new { Error = "Missing parameter" }
                });
            }

            // The same one-entry dictionary is built in all four endpoints, so every report is
            // restricted by the same department lookup.
            var preferences = new Dictionary<string, dynamic>
            {
                { "businessUnitId", -3 }
            };
            var departments = Helpers.GetPermittedDepartmentsByPreferences(preferences);

            // Both dates may be null and are passed on unchanged; any defaulting of the range
            // happens inside the business layer.
            var revenuesList = ScaleitReports_BL.GetTotalRevenueWithTaxInRange(dateFrom, dateTo, (bool)isUsasInvoice, departments);

            // Only null counts as no data here, unlike the other endpoints: an empty list passes
            // and gives both totals the default value of their type.
            if (revenuesList is null)
                return BadRequest(new Response
                {
                    Message = HttpResponseMessages.BadRequest.GetDescription(),
                    Success = false,
                    Data = new { Error = Helpers.ResponseErrorMessages.NoDataError }
                });

            // Only the first row is read, with x taken as the total including tax and y as the
            // total without it; any further rows are ignored.
            var totalRevenue = new
            {
                totalRevenueWithTax = revenuesList.Select(m => m.x).FirstOrDefault(),
                totalRevenueNoTax = revenuesList.Select(m => m.y).FirstOrDefault()
            };

            var response = new Response
            {
                Success = true,
                Retrieved = true,
                Message = HttpResponseMessages.OK.GetDescription(),
                Data = totalRevenue
            };

            return Ok(response);
        }

        [HttpGet("tickets/vehicle-type/breakdown")]
        [ProducesResponseType(typeof(IEnumerable<object>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult ReportTicketBreakdownByVehicleType(DateTime? dateFrom, DateTime? dateTo)
        {

            var preferences = new Dictionary<string, dynamic>
            {
                { "businessUnitId", -3 }
            };
            var departments = Helpers.GetPermittedDepartmentsByPreferences(preferences);

            // The department set is passed as destinationIds, so the breakdown only counts tickets
            // for those destinations.
            var ticketsList = ScaleitReports_BL.GetTicketsBreakdownByVehicleTypeRange(dateFrom, dateTo, destinationIds: departments);

            // Count() may enumerate the query once here, and the Select below enumerates it again
            // when the response is serialized.
            if (ticketsList is null || ticketsList.Count() <= 0)
                return BadRequest(new Response
                {
                    Message = HttpResponseMessages.BadRequest.GetDescription(),
                    Success = false,
                    Data = new { Error = Helpers.ResponseErrorMessages.NoDataError }
                });

            // Each row is copied into an anonymous object so the JSON carries only these three
            // fields under these names.
            var dataOut = ticketsList.Select(x => new
            {
                revenueType = x.revenueType,
                recordCount = x.recordCount,
                amounts = x.amounts,
            });

            var response = new Response
            {
                Success = true,
                Retrieved = true,
                Message = HttpResponseMessages.OK.GetDescription(),
                Data = dataOut
            };

            return Ok(response);
        }

        [HttpGet("tickets/vehicle-class/breakdown")]
        [ProducesResponseType(typeof(IEnumerable<object>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult ReportTicketBreakdownByVehicleClass(DateTime? dateFrom, DateTime? dateTo)
        {
            var preferences = new Dictionary<string, dynamic>
            {
                { "businessUnitId", -3 }
            };
            var departments = Helpers.GetPermittedDepartmentsByPreferences(preferences);

            var ticketsList = ScaleitReports_BL.GetTicketsBreakdownByVehicleClassRange(dateFrom, dateTo, destinationIds: departments);

            if (ticketsList is null || ticketsList.Count() <= 0)
            {
                return BadRequest(new Response
                {
                    Message = HttpResponseMessages.BadRequest.GetDescription(),
                    Success = false,
                    Data = new { Error = Helpers.ResponseErrorMessages.NoDataError }
                });
            }

            // This projection is the same as the vehicle-type one, except that the grouping key is
            // output as vehicleClass while the source field keeps the name revenueType.
            var dataOut = ticketsList.Select(x => new
            {
                vehicleClass = x.revenueType,
                recordCount = x.recordCount,
                amounts = x.amounts,
            });

            var response = new Response
            {
                Success = true,
                Retrieved = true,
                Message = HttpResponseMessages.OK.GetDescription(),
                Data = dataOut
            };

            return Ok(response);
        }

        [HttpGet("tickets/client/report")]
        [ProducesResponseType(typeof(IEnumerable<object>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        public IActionResult ReportTotalTicketsByClient(DateTime? dateFrom, DateTime? dateTo)
        {
            var preferences = new Dictionary<string, dynamic>
            {
                { "businessUnitId", -3 }
            };
            var departments = Helpers.GetPermittedDepartmentsByPreferences(preferences);

            var reportTicketsList = ScaleitReports_BL.GetAllTicketsReportData(dateFrom, dateTo, destinationIds: departments);

            if (reportTicketsList is null || reportTicketsList.Count() <= 0)
            {
                return BadRequest(new Response
                {
                    Message = HttpResponseMessages.BadRequest.GetDescription(),
                    Success = false,
                    Data = new { Error = Helpers.ResponseErrorMessages.NoDataError }
                });
            }

            // Tickets with a ClientId are grouped per client. The id and name come from the first
            // ticket in each group, so if a client's tickets carry different names, the first one
            // wins. For example, three tickets for client 7 weighing 10, 20 and 30 give
            // recordCount 3 and totalTicketsWeight 60.
            var reportList = reportTicketsList
                .Where(m => m.ClientId != null)
                .GroupBy(m => m.ClientId)
                .Select(cgr => new
                {
                    clientId = cgr.Select(cg => cg.ClientId).First(),
                    clientName = cgr.Select(cg => cg.ClientName).First(),
                    recordCount = cgr.Count(),
                    totalTicketsWeight = cgr.Sum(m => m.TicketWeight),
                    totalBasePrice = cgr.Sum(m => m.TicketPrice),
                    fees = cgr.Sum(m => m.TicketPriceWithTax),
                    feesTotal = cgr.Sum(m => m.StateFeeTotal),
                    tickets = reportTicketsList.Where(m => m.ClientId == cgr.Select(cg => cg.ClientId).First()).ToList()
                })
                .ToList();

            // Tickets without a client are collected here, since the grouping above drops them.
            var withoutClient = reportTicketsList.Where(m => m.ClientId == null);

            // The "No Client" entry is added only when at least one ticket has no client, so
            // reports where every ticket has a client contain no such entry.
            if (withoutClient is not null && withoutClient.Count() > 0)
            {
                // The cast to int? and the matching property names and order give this object the
                // same anonymous type as the grouped rows, which Add needs in order to compile; -1
                // marks the group as having no real client.
                reportList.Add(new
                {
                    clientId = (int?)-1,
                    clientName = "No Client",
                    recordCount = withoutClient.Count(),
                    totalTicketsWeight = withoutClient.Sum(m => m.TicketWeight),
                    totalBasePrice = withoutClient.Sum(m => m.TicketPrice),
                    fees = withoutClient.Sum(m => m.TicketPriceWithTax),
                    feesTotal = withoutClient.Sum(m => m.StateFeeTotal),
                    tickets = withoutClient.ToList()
                });
            }

            // The list holds one entry per client, with the no-client entry, if present, always
            // last.
            var response = new Response
            {
                Success = true,
                Retrieved = true,
                Message = HttpResponseMessages.OK.GetDescription(),
                Data = reportList
            };

            return Ok(response);
        }
    }
}
