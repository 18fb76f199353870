/*
 * Serves a GET endpoint that loads the tickets for one date through SQLReportHelper and returns
 * them. Along the way it builds LINQ queries that filter and group those rows by product, but the
 * response is the unchanged ticket list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SendGrid;
using SendGrid.Helpers.Mail;

using Newtonsoft.Json.Linq;

using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Newtonsoft.Json;
using Microsoft.Extensions.Options;

using PelraRio.SQL;
using PelraRio.Security;
using PelraRio.Common;
using PelraRio.Common.Helpers;
using PelraRio.API_Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling;
using System.Data.SqlClient;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using HandlebarsDotNet;
using Microsoft.AspNetCore.Authorization;

namespace PelraRio.Controllers.Telretia
{
    [Produces("application/json")]
    [Route("api/scaleit/v1/reports")]
    [FormatFilter]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    public partial class ScaleitReportsController : Controller
    {
        [HttpGet]
        [Route("ticketsbydate/{date}")]
        public async Task<dynamic> GetTicketsByDate(string date)
        {
            SQLReportHelper sqlReportHelper = new SQLReportHelper();

            // The date route segment is passed to the helper exactly as it arrives in the URL.
            var reportTicketsList = await sqlReportHelper.GetTicketsByDate(date);

            // Keeps only the rows whose ProductId matches the first row's; for ids 5, 5, 7 it
            // keeps the two rows with id 5.
            var productsWithGrossOneMillionDollars = from p in reportTicketsList
                                                     where p.ProductId == reportTicketsList.Select(opt => opt.ProductId).First()
                                                     select p;

            var productAvgPriceGroupArrays = from p in reportTicketsList
                                             group p by p.ProductId;

            // TransQty counts distinct TicketIds, so rows repeating a ticket count once: for
            // tickets A, A and B weighing 2, 3 and 1, TransQty is 2 and QtyInTons is 6.
            var productSummaries = productAvgPriceGroupArrays.Select(p => new
            {
                ProductId = p.Select(opt => opt.ProductId).First(),
                ProductName = p.Select(opt => opt.ProductName).First(),
                TransQty = p.Select(opt => opt.TicketId).Distinct().Count(),
                QtyInTons = p.Sum(opt => opt.TicketWeight),
                SubTotal = p.Sum(opt => opt.TicketPrice),
                Total = p.Sum(opt => opt.TicketPriceWithTax),

                TicketsList = reportTicketsList.Where(opt => opt.ProductId == p.Select(pid => pid.ProductId).First()).ToList()
            });

            // Returns the full ticket list, which the Produces attribute formats as JSON.
            return reportTicketsList;
        }
    }
}
