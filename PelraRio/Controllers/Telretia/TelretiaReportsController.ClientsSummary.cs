/*
 * Serves a GET endpoint that loads tickets for one yard over an inclusive day range, optionally
 * narrowed to one customer and one department, and returns them grouped by the customer's Custom2
 * value. The database query is materialized with ToList first, so the grouping and totals run in
 * memory over that list.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using PelraRio.ErrorHandling.Exceptions;
using SendGrid.Helpers.Errors.Model;

namespace PelraRio.Controllers.Telretia
{
    [Route("api/telretia/v1/reports")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    [FormatFilter]
    public partial class TelretiaReportsController : Controller
    {
        /// <summary>
        /// Gets generic report data
        /// </summary>
        [HttpGet("clients/summary1")]
        public async Task<IActionResult> GetClientsSummary1(DateTime startDate, DateTime endDate,
            int clientid = 0, int? departmentId = null, int yardid = 1, int days = 30, bool taxExemptClient = false,
            string grouping = "")
        {
          // Comparing .Date on both sides ignores time of day, so every ticket on endDate's day is
          // included. A clientid of 0 or a null departmentId disables that filter. The inner joins
          // drop tickets with no matching yard or customer row.
          var reportTicketsList =
          (from t in _context.ViewTelretiaTickets
           join a in _context.Yards on t.Yardid equals a.Yardid
           join c in _context.ViewTelretiaCustomers on t.Custid equals c.Custid
           where t.Ticketdate.Date >= startDate.Date &&
                 t.Ticketdate.Date <= endDate.Date &&
                 (clientid == 0 || t.Custid == clientid) &&
                 t.Yardid == yardid &&
                 (departmentId == null || t.Ticketdeptid == departmentId)
           select new
           {
            // TicketWeight, TicketPrice and TicketPriceWithTax are the fields summed per group
            // below.
            t.Ticketdate,
            t.Tenantname,
            t.Tenantid,
            t.Yardid,
            t.Yardname,
            t.Custid,
            t.Custname,
            t.Custnmbr,
            t.Ticketid,
            t.Ticketnmbr,
            t.Lftgross,
            t.Lfttare,
            t.Lftnet,
            t.Rgtgross,
            t.Rgttare,
            t.Rgtnet,
            t.Netwght,
            t.Ptonmaterialid,
            t.Ptonmaterialname,
            t.Timestamp1,
            t.Timestamp2,
            t.Imagefile1,
            t.Imagefile2,
            t.Imagefile3,
            t.Imagefile4,
            t.User1,
            t.User2,
            t.Matid,
            t.Partid,
            t.Receiveitscode,
            t.Shipitscode,
            t.Itemweight,
            t.User3,
            t.Ticketdeptid,
            c.Custom2,
            TicketWeight = t.Netwght,
            TicketPrice = t.Itemprice,
            TicketPriceWithTax = t.Total
           }).ToList();

          // Tickets with Custom2 values A, A, B give two groups: A with TicketCount 2 and B with
          // TicketCount 1. Each group's Tickets list rescans the whole ticket list for its key.
          var reportsList = reportTicketsList.GroupBy(e => e.Custom2).Select(e=>new
          {
            Custom2 = e.Select(n=>n.Custom2).First(),
            TicketCount = e.Count(),
            TicketWeight = e.Sum(n=>n.TicketWeight),
            TicketPrice = e.Sum(n=>n.TicketPrice),
            TicketPriceWithTax = e.Sum(n=>n.TicketPriceWithTax),
            Tickets = reportTicketsList.Where(n => n.Custom2 == e.Select(c => c.Custom2).First()).ToList(),
          }).ToList();

          // With no matching tickets, this returns an empty JSON array.
          return Ok(reportsList);
        }
    }
}
