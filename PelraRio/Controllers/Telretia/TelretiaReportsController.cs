using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json.Linq;
using PelraRio.API_Models.Telretia;
using PelraRio.BusinessObjects.Telretia.Derived;
using PelraRio.Common.Helpers;
using PelraRio.Controllers.Common;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// Provides API endpoints for retrieving and managing ticket reports.
    /// </summary>
    [FormatFilter]
    [Route("api/telretia/v1/reports")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public partial class TelretiaReportsController : Controller
    {
        /// <summary>
        /// Retrieves the reported tickets grouped by project, optionally filtered by the specified criteria.
        /// </summary>
        /// <param name="ticketId">Filter by the Ticket ID.</param>
        /// <param name="fromDate">Filter by the start date.</param>
        /// <param name="toDate">Filter by the end date.</param>
        /// <param name="customerId">Filter by the report customer ID.</param>
        /// <param name="projectId">Filter by the report project ID.</param>
        /// <param name="operatorId">Filter by the report operator ID.</param>
        /// <param name="materialId">Filter by the report material ID.</param>
        /// <returns>A list of project groups with their totals and tickets.</returns>
        /// <response code="200">Request completed OK.</response>
        [HttpGet]
        [ProducesResponseType(typeof(ReportDTO[]), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> Get(
            int? ticketId, DateTime fromDate, DateTime toDate, int? customerId, int? projectId, int? operatorId, int? materialId )
        {
            // fromDate and toDate are not nullable. If either is left out of the query string, it
            // binds to default(DateTime) instead of failing the request.
            var query = reportProcessService.GetReports(ticketId, fromDate, toDate, customerId, projectId, operatorId, materialId);

            // Only a null result gives 404. A query with no rows gives 200 with an empty list of
            // groups.
            if (query is null)
            {
                return NotFound();
            }

            var values = query;
            var reportTicketsList = new System.Collections.Generic.List<ReportDTO>();
            
            // The results are enumerated only once, and each row is mapped to a new DTO in the
            // order the service returns it.
            var enumerator = values.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var rn = enumerator.Current;
                var reportDTO = new ReportDTO();
                // This runs before any field is copied, so the values read below include whatever
                // it fills in. Copying first would take the values as they stood before
                // population.
                reportPopulationService.PopulateUnpopulatedEntities(rn);
                reportDTO.RecordNumber = rn.RecordNumber;
                reportDTO.InvoiceDate =rn.InvoiceDate;
                reportDTO.PaymentDueDate =rn.PaymentDueDate;
                reportDTO.Paid = rn.Paid;
                reportDTO.CreditInvoiceRecordNumber = rn.CreditInvoiceRecordNumber;
                reportDTO.CreatedDate = rn.CreatedDate;
                reportDTO.CreatedBy = rn.CreatedBy;
                reportDTO.UpdatedDate = rn.UpdatedDate;
                reportDTO.UpdatedBy = rn.UpdatedBy;
                reportDTO.ProjectId = rn.ProjectId;
                reportDTO.ProjectNumber = rn.ProjectNumber;
                reportDTO.ProjectName = rn.ProjectName;
                reportDTO.InvoicingCustomerId = rn.InvoicingCustomerId;
                reportDTO.InvoicingCustomerNumber = rn.InvoicingCustomerNumber;
                reportDTO.InvoicingCustomerName = rn.InvoicingCustomerName;
                reportDTO.InvoicingCity = rn.InvoicingCity;
                reportDTO.InvoicingState = rn.InvoicingState;
                reportDTO.InvoicingCountry = rn.InvoicingCountry;
                reportDTO.InvoicingTelephone = rn.InvoicingTelephone;
                reportDTO.InvoicingMobile = rn.InvoicingMobile;
                reportDTO.InvoicingFax = rn.InvoicingFax;
                reportDTO.InvoicingEmail = rn.InvoicingEmail;
                reportDTO.InvoicingVATRegNumber = rn.InvoicingVATRegNumber;
                reportDTO.InvoicingCurrencyId = rn.InvoicingCurrencyId;
                reportDTO.InvoicingCurrencyIsocode = rn.InvoicingCurrencyIsocode;
                reportDTO.InvoicingCurrencyName = rn.InvoicingCurrencyName;
                reportDTO.InvoicingCurrencySymbol = rn.InvoicingCurrencySymbol;
                reportDTO.InvoicingSageCustomerId = rn.InvoicingSageCustomerId;
                reportDTO.TicketId = rn.TicketId;
                reportDTO.TicketNumber = rn.TicketNumber;
                reportDTO.TicketWeightInTons = rn.TicketWeightInTons;
                reportDTO.TicketPrice = rn.TicketPrice;
                reportDTO.TicketPriceWithTax = rn.TicketPriceWithTax;
                reportDTO.TicketMovementType = rn.TicketMovementType;
                reportDTO.TicketDate = rn.TicketDate;
                reportDTO.PaymentRecordNumber = rn.PaymentRecordNumber;
                reportDTO.PaidDate = rn.PaidDate;
                reportDTO.SalesItemName = rn.SalesItemName;
                reportDTO.SalesItemId = rn.SalesItemId;
                reportDTO.PayingCustomerNumber = rn.PayingCustomerNumber;
                reportDTO.PayingCustomerName = rn.PayingCustomerName;
                reportDTO.PayingCustomerId = rn.PayingCustomerId;
                reportDTO.PayingCurrencyName = rn.PayingCurrencyName;
                reportDTO.PayingCurrencyIsocode = rn.PayingCurrencyIsocode;
                reportDTO.PayingCurrencySymbol = rn.PayingCurrencySymbol;
                // Each row counts as one, whatever the ticket's weight or price.
                reportDTO.TotalForReport = 1;
                reportTicketsList.Add(reportDTO);
            }
            // Rows are grouped by ProjectId, and groups come out in the order each ProjectId first
            // appears. For example, rows for projects 5, 7 and 5 give two groups: 5 with two
            // tickets and summed totals, then 7 with one. ListOfTickets rescans the whole list, so
            // it holds the same rows as the group itself.
            var reportGroups = from m in reportTicketsList
                               group m by m.ProjectId into g
                               select new
                               {
                                   // This query is deferred. Grouping and summing happen only when
                                   // the result is serialized after Ok returns, and each group's
                                   // ProjectName is taken from its first row.
                                   ProjectId = g.Key,
                                   ProjectName = g.First(w => w.ProjectId == g.Key).ProjectName,
                                   TotalNumberOfTickets = g.Count(),
                                   TotalTicketWeight = g.Sum(tw => tw.TicketWeight),
                                   TotalTicketPriceWithoutTax = g.Sum(tp => tp.TicketPrice),
                                   TotalTicketPriceWithTax = g.Sum(tpwt => tpwt.TicketPriceWithTax),
                                   ListOfTickets = reportTicketsList.Where(w => w.ProjectId == g.Key).ToList()
                               };

            return Ok(reportGroups);
        }

        /// <summary>
        /// Retrieves the detail information of the specified report.
        /// </summary>
        /// <param name="ticketId">The value of the 'TicketId' field.</param>
        /// <returns>An object containing or representing the requested detail information of the specified object.</returns>
        [HttpGet("detail")]
        public async Task<IActionResult> GetDetail(int ticketId )
        {
            // The report is found by its TicketId, so a ticket id identifies a single report here.
            var item = reportProcessService.GetReport(x => x.TicketId == ticketId);

            if (item is null)
            {
                return NotFound();
            }

            return Ok(item);
        }
        
        /// <summary>
        /// Posts all the values of the specified new report.
        /// </summary>
        /// <param name="value">An object representing the new report.</param>
        /// <returns>Returns the new report created.</returns>
        /// <response code="201">Request completed OK.</response>
        [Authorize]
        [HttpPost]
        [ProducesResponseType(typeof(ReportDTO), (int)HttpStatusCode.Created)]
        public async Task<IActionResult> Post([FromBody] ReportDTO value)
        {
            // An invalid model throws instead of returning a result, so nothing is created or
            // saved.
            if (!ModelState.IsValid)
            {
                throw new ResourceValidationException(ModelState);
            }

            // Post always starts from a new model, even when the body carries a TicketId that
            // already exists. Whether that creates or updates is left to CreateOrUpdate.
            var dbItem = new BusinessObjects.Telretia.Derived.ReportModel();

            dbItem.UpdateModel(value);

            var results = await reportProcessService.CreateOrUpdate(dbItem);
            return Ok(results);
        }
        
        /// <summary>
        /// Partially updates the values of the specific report.
        /// </summary>
        /// <param name="value">An object representing the updated report.</param>
        /// <returns>Returns the updated report.</returns>
        /// <response code="200">Request completed OK.</response>
        /// <response code="404">Specified value not found.</response>
        [Authorize]
        [HttpPatch]
        [ProducesResponseType(typeof(ReportDTO), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public async Task<IActionResult> Patch([FromBody] ReportDTO value)
        {
            // The stored report is loaded first, so the incoming values are applied to the
            // existing entity before saving. A TicketId with no match gives 404 and nothing is
            // written.
            var dbItem = reportProcessService.GetReport(c => c.TicketId == value.TicketId);

            if (dbItem is null)
            {
                return NotFound();
            }

            dbItem.UpdateModel(value);
            var results = await reportProcessService.CreateOrUpdate(dbItem);

            return Ok(results);
        }
        
        /// <summary>
        /// Deletes the specified report.
        /// </summary>
        /// <param name="ticketId">The value of the 'TicketId' field.</param>
        /// <response code="204">Request completed successfully (no content returned).</response>
        /// <response code="404">Resource not found.</response>
        [Authorize]
        [HttpDelete]
        [ProducesResponseType((int)HttpStatusCode.NoContent)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public async Task<IActionResult> Delete(int ticketId )
        {
            var item = reportProcessService.GetReport(x => x.TicketId == ticketId);

            if (item is null)
            {
                return NotFound();
            }

            // The value DeleteReport returns is discarded. The response is 204 whenever the lookup
            // above found a report.
            _ = reportProcessService.DeleteReport(item);
            return NoContent();
        }
    }
}
