/*
 * Lists one invoice's payments as a paged JSON result for a location. A payment belongs to the
 * invoice when any of its payment-detail rows carries that invoice ID. The request is authorized
 * first and the invoice's existence is checked. Matching payments marked deleted are left out,
 * then they are counted, ordered by ID, paged and projected.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Enums;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Net;

namespace PelraRio.Controllers.Telretia.v3
{
    [Route("/api/telretia/v3/{locationId}/Invoices/{invoiceId}/Payments")]
    [Produces("application/json")]
    [ApiExplorerSettings(GroupName = "Beta_V3")]
    public class InvoicePaymentsController : Controller
    {
        /// <summary>
        /// Supplies both the authorization service and the per-location database context.
        /// </summary>
        private readonly iW8Bundle _ixdero;

        public InvoicePaymentsController(iW8Bundle ixdero)
        {
            _ixdero = ixdero;
        }

        /// <summary>
        /// Get a list of payments for an existing invoice
        /// </summary>
        /// <param name="locationId"></param>
        /// <param name="invoiceId"></param>
        /// <param name="page">Page of payments to return (Default: 1)</param>
        /// <param name="pageSize">Number of payments to return per page of responses (Default: 50)</param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<PaymentSlimView>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> GetPayments(
            [FromRoute] int locationId,
            [FromRoute] int invoiceId,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // Awaited before any context is created, so the permission check precedes every query.
            await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, typeof(Payments), AuthTablePermissions.View);

            // Page and size are echoed as requested, before any query runs.
            var response = new SearchResultsView<PaymentSlimView>
            {
                MetaData = new()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                },
            };

            using (var __W8 = _ixdero.CreateW8Context(locationId, true))
            {
                //Validate invoice
                if (!__W8.Invoices.Any(invoice => invoice.Id == invoiceId))
                {
                    // Raised before payments are queried, so a missing invoice is told apart from
                    // one with no payments, which yields empty results.
                    throw new EntityNotFoundException($"Unable to locate invoice with ID of {invoiceId}");
                }

                //Include payments from all invoices
                var paymentIds = await __W8.PaymentDetails.Where(detail => detail.InvoiceID == invoiceId).Select(detail => detail.PaymentID).ToListAsync();

                //Include payment details from the relationship with the specified invoice
                var queryableResult = __W8.Payments
                    .Include(payment => payment.PaymentDetails)
                    .Where(payment => payment.RecordDeleted != true && paymentIds.Contains(payment.Id));

                // Counted on the filtered query before paging, so the total covers every matching
                // payment; RecordDeleted values of null also pass the filter.
                response.MetaData.TotalResults = await queryableResult.CountAsync();

                // Ordering by ID keeps pages stable; page 3 with size 50 skips 100 and takes up to
                // 50.
                response.Results = await queryableResult.OrderBy(payment => payment.Id).Skip(pageSize * (page - 1)).Take(pageSize).Select(payment => new PaymentSlimView(payment, PaymentEntity.Invoice, invoiceId)).ToArrayAsync();

                // May be below PageSize on the last page: with 120 results, page 3 of size 50
                // returns 20.
                response.MetaData.RecordsReturned = response.Results.Length;
            }

            return Ok(response);
        }
    }
}
