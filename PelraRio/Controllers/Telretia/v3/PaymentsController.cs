/*
 * Serves the payment endpoints of one location, which is taken from the route: filtered and paged
 * payment lists, a single payment, the refunds of a payment, batch payment creation, batch
 * refunds, and a card processing fee quote. Most actions first authorize the request for the
 * location, then open a context through _ixdero.CreateW8Context inside a using block. Queries are
 * composed as IQueryable filters and turned into view models inside that block, so the context can
 * be disposed before the response is returned. Creation and refund work is handed to
 * PaymentsManager. Refunds are then saved, together with the order and invoice status updates they
 * cause, in one database transaction per request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v3
{
    /// <summary>
    /// The locationId segment is shared by every action and is passed to both authorization and
    /// context creation.
    /// </summary>
    [Route("api/telretia/v3/{locationId}/payments")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName="Beta_V3")]
    public class PaymentsController : Controller
    {
        /// <summary>
        /// Supplies AuthSvc, CreateW8Context and DbContext to every action; it is set once by the
        /// constructor and never replaced.
        /// </summary>
        private readonly iW8Bundle _ixdero;

        public PaymentsController(iW8Bundle ixdero)
        {
            _ixdero= ixdero;
        }

        /// <summary>
        /// No filters is default to load all
        /// </summary>
        [ProducesResponseType(typeof(SearchResultsView<PaymentSlimView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        [HttpGet]
        public async Task<IActionResult> GetPaymentsAsync(
            [FromRoute] int locationId,
            [FromQuery] int? invoiceId = null,
            [FromQuery] int? orderId = null,
            [FromQuery] PaymentTypes? paymentType = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50
        )
        {
            // Authorization runs before any context is opened; its result is not used further in
            // this action.
            await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

            // Declared outside the using block so it can be returned after the context is
            // disposed; the results are materialized with ToArray while the context is still open.
            SearchResultsView<PaymentSlimView>? searchResults = null;
            using (var w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                // Each filter below narrows this query by adding another Where, and nothing runs
                // until Count or ToArray. PaymentDetails are included so each PaymentSlimView can
                // read the detail rows of its payment.
                IQueryable<Payments> queryPaymentList = w8Ctx.Payments.Include(payment => payment.PaymentDetails);

                if (paymentType != null)
                {
                    // A null paymentType adds no filter; the same holds for each optional filter
                    // below.
                    queryPaymentList = queryPaymentList.Where(payment => payment.Type == paymentType);
                }

                if (startDate != null)
                {
                    // Both date bounds are inclusive. An endDate with no time part keeps only
                    // payments up to midnight at the start of that day.
                    queryPaymentList = queryPaymentList.Where(payment =>
                        payment.PaymentDateTime >= startDate);
                }

                if (endDate != null)
                {
                    queryPaymentList = queryPaymentList.Where(payment =>
                        payment.PaymentDateTime <= endDate);
                }

                // If both ids are given, a detail row must match the invoice and the order. A
                // payment qualifies when any of its detail rows matches, and it still comes back
                // with all of its details.
                if (invoiceId!= null || orderId != null)
                {
                    List<int> paymentIds = new List<int>();
                    var queryPaymentDetailList = w8Ctx.PaymentDetails
                        as IQueryable<PaymentDetails>;
                    if (invoiceId != null)
                    {
                        queryPaymentDetailList = queryPaymentDetailList.Where(pd => pd.InvoiceID == invoiceId.Value);
                    }
                    if (orderId != null)
                    {
                        queryPaymentDetailList = queryPaymentDetailList.Where(pd => pd.OrderID== orderId);
                    }
                    // Runs at once as a separate query, and the id list becomes a Contains filter
                    // on payments. If no detail row matches, the list is empty and the page has no
                    // results.
                    paymentIds = queryPaymentDetailList.Select(pd => pd.PaymentID).ToList();
                    queryPaymentList = queryPaymentList.Where(payment => paymentIds.Contains(payment.Id));
                }

                // When both orderId and invoiceId are supplied, the order wins as the entity
                // passed to every view, with orderId as its id.
                PaymentEntity? netEntity = null;
                int? entityId = null;
                if (orderId != null)
                {
                    netEntity = PaymentEntity.Order;
                    entityId = orderId;
                }
                else if (invoiceId != null)
                {
                    netEntity = PaymentEntity.Invoice;
                    entityId = invoiceId;
                }

                // Count runs on the filtered query before paging. Ordering by Id keeps the pages
                // stable. With pageSize 50, page 1 skips 0 rows and page 3 skips 100 rows, then
                // each takes at most 50.
                searchResults = new SearchResultsView<PaymentSlimView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = queryPaymentList.Count()
                    },
                    Results = queryPaymentList.OrderBy(payment => payment.Id).Skip(pageSize * (page - 1)).Take(pageSize).Select(
                        payment => new PaymentSlimView(payment, netEntity, entityId)
                    ).ToArray()
                };
                // This can be smaller than PageSize on the last page: with 120 matches and
                // pageSize 50, page 3 returns 20.
                searchResults.MetaData.RecordsReturned = searchResults.Results.Count();
            }

            return Ok(searchResults);
        }

        [ProducesResponseType(typeof(PaymentView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        [HttpGet("{paymentId}")]
        public async Task<IActionResult> GetPaymentByIdAsync(
                [FromRoute] int locationId,
                [FromRoute] int paymentId,
                [FromQuery] PaymentEntity? netEntity = null,
                [FromQuery] int? netEntityId = null
            )
        {
            await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

            PaymentView? responsePayment = null;

            using (var w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                // PaymentDetails is included twice so that both Order and Invoice are loaded for
                // each detail row. SingleOrDefault returns null when no payment has this id.
                var queriedPayment = w8Ctx.Payments.Include(payment => payment.PaymentDetails)
                    .ThenInclude(paymentDetails => paymentDetails.Order)
                    .Include(payment => payment.PaymentDetails)
                    .ThenInclude(paymentDetails => paymentDetails.Invoice)
                    .SingleOrDefault(payment => payment.Id == paymentId);

                if (queriedPayment == null)
                {
                    // Raised instead of building a view when the id does not exist at this
                    // location.
                    throw new EntityNotFoundException($"Unable to locate payment by id {paymentId}");
                }

                // netEntity and netEntityId are passed to the view exactly as they came in the
                // query string.
                responsePayment = new PaymentView(
                    queriedPayment, netEntity, netEntityId
                );
            }

            return Ok(responsePayment);
        }

        [ProducesResponseType(typeof(SearchResultsView<PaymentView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        [HttpGet("{paymentId}/Refunds")]
        public async Task<IActionResult> GetPaymentRefundsAsync(
            [FromRoute] int locationId,
            [FromRoute] int paymentId,
            [FromQuery] int? invoiceId = null,
            [FromQuery] int? orderId = null,
            [FromQuery] PaymentTypes? paymentType = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50
        )
        {
            // Authorizes the location before any refund data is read.
            await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);
            SearchResultsView<PaymentView>? refundSearchResults = null;
            using (var w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                // Refunds are payments whose RefundForID points to the route payment. An unknown
                // paymentId yields an empty page, not a not-found error.
                var queryRefundList = w8Ctx.Payments
                    .Include(payment => payment.PaymentDetails)
                    .Where(payment => payment.RefundForID == paymentId);

                if (paymentType != null)
                {
                    queryRefundList = queryRefundList.Where(payment => payment.Type == paymentType);
                }

                if (startDate != null)
                {
                    queryRefundList = queryRefundList.Where(payment =>
                        payment.PaymentDateTime >= startDate);
                }

                if (endDate != null)
                {
                    queryRefundList = queryRefundList.Where(payment =>
                        payment.PaymentDateTime <= endDate);
                }

                // The invoice and order filters apply to the refund's own detail rows, not to
                // those of the original payment.
                if (invoiceId != null || orderId != null)
                {
                    List<int> paymentIds = new List<int>();
                    var queryPaymentDetailList = w8Ctx.PaymentDetails
                        as IQueryable<PaymentDetails>;
                    if (invoiceId != null)
                    {
                        queryPaymentDetailList = queryPaymentDetailList.Where(pd => pd.InvoiceID == invoiceId.Value);
                    }
                    if (orderId != null)
                    {
                        queryPaymentDetailList = queryPaymentDetailList.Where(pd => pd.OrderID == orderId);
                    }
                    paymentIds = queryPaymentDetailList.Select(pd => pd.PaymentID).ToList();
                    queryRefundList = queryRefundList.Where(payment =>
                        paymentIds.Contains(payment.Id));
                }

                // As in the list action, orderId takes precedence over invoiceId when picking the
                // entity passed to each view.
                PaymentEntity? netEntity = null;
                int? entityId = null;
                if (orderId != null)
                {
                    netEntity = PaymentEntity.Order;
                    entityId = orderId;
                }
                else if (invoiceId != null)
                {
                    netEntity = PaymentEntity.Invoice;
                    entityId = invoiceId;
                }

                // Unlike the payment list, refunds are returned as full PaymentView objects, paged
                // and counted the same way.
                refundSearchResults = new SearchResultsView<PaymentView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = queryRefundList.Count()
                    },
                    Results = queryRefundList.OrderBy(payment => payment.Id).Skip(pageSize * (page - 1)).Take(pageSize).Select(
                        payment => new PaymentView(payment, netEntity, entityId)
                    ).ToArray()
                };
                refundSearchResults.MetaData.RecordsReturned = refundSearchResults.Results.Count();
            }

            return Ok(refundSearchResults);
        }

        [ProducesResponseType(typeof(SearchResultsView<PaymentResultView>), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        [HttpPost]
        public async Task<IActionResult> CreatePaymentsAsync(
                [FromRoute] int locationId,
                [FromBody] List<CreatePaymentRequest> paymentRequests,
                [FromQuery] bool demoMode = false
            )
        {
            // The auth result is kept because it is needed for the demo check and by
            // PaymentsManager.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

            // Rejects the whole batch before any payment is attempted.
            if (demoMode == true && auth.IsTelretiaEmployee == false)
            {
                throw new SessionInvalidException("Demo mode is only available for Telretia Employee sessions");
            }

            // Built on _ixdero.DbContext with the locationId, whereas the refund action passes a
            // location context it opens itself.
            var paymentManager = new PaymentsManager(
                auth,
                Request,
                this._ixdero.DbContext,
                locationId
            );

            List<PaymentResultView> newPayments = new List<PaymentResultView>();
            // Requests are processed in order, and one failure does not stop the rest. Each result
            // is paired with the request that produced it, so the response lines up with the body.
            foreach (var paymentRequest in paymentRequests)
            {
                try
                {
                    newPayments.Add(
                        new PaymentResultView(
                            paymentRequest,
                            await paymentManager.CreatePaymentAsync(
                                paymentRequest,
                                demoMode: demoMode
                            )
                        ) );
                }
                catch (Exception ex)
                {
                    // Errors that implement IScaleitException are reported as they are. Any other
                    // exception is wrapped in an ErrorResultView with a generic message.
                    if (ex is IScaleitException)
                    {
                        newPayments.Add(new PaymentResultView(
                            paymentRequest,
                            ex as IScaleitException
                        ));
                    }
                    else
                    {
                        ErrorResultView altException = new(
                            "Unable to process payment",
                            "Exception thrown while attempting to process payment request",
                            ex
                        );

                        newPayments.Add(new PaymentResultView(
                            paymentRequest,
                            altException
                        ));
                    }
                }
            }

            // The whole batch is reported as one page, so every count equals the number of
            // results.
            SearchResultsView<PaymentResultView> resultResponse = new SearchResultsView<PaymentResultView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = 1,
                    PageSize = newPayments.Count(),
                    TotalResults = newPayments.Count(),
                    RecordsReturned = newPayments.Count()
                },
                Results = newPayments.ToArray()
            };

            // Returns 201 if at least one payment succeeded. It returns 200 when all failed or the
            // body list was empty, and in both cases the per-request errors stay in the results.
            if (newPayments.Any(p => p.IsSuccessful)) { return Created(string.Empty, resultResponse); }

            return Ok(resultResponse);
        }

        [ProducesResponseType(typeof(SearchResultsView<PaymentResultView>), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        [HttpPost("{paymentId}/Refund")]
        public async Task<IActionResult> CreatePaymentRefund(
            [FromRoute] int locationId,
            [FromRoute] int paymentId,
            [FromBody] List<CreatePaymentRefundRequest> refundRequests,
            [FromQuery] bool? demoMode = false
        )
        {
            // The auth result is passed to PaymentsManager for each refund below.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

            
            List<PaymentResultView> paymentResults = new List<PaymentResultView>();

            // A body PaymentId must equal the route id or be absent. One mismatch rejects the
            // batch before any refund is processed.
            if (refundRequests.Any(req => req.PaymentId.HasValue
                && req.PaymentId != paymentId))
            {
                throw new InvalidInputException(
                    "Request body indicated a payment id other than the payment specified in the route");
            }

            // Fills in defaults by changing the request objects: a missing PaymentId becomes the
            // route id, and a missing UpdateOrderPaidStatus becomes true.
            refundRequests.ForEach(req => {
                if (req.PaymentId == null) { req.PaymentId = paymentId; }
                if (req.UpdateOrderPaidStatus == null) { req.UpdateOrderPaidStatus = true; }
            });

            // One context is shared by every refund in the batch, by the manager, by the settings
            // lookup and by the saves.
            using (var w8Ctx = _ixdero.CreateW8Context(locationId, false))
            {
                var paymentManager = new PaymentsManager(
                    auth,
                    Request,
                    w8Ctx
                );

                // Supplies price calculation settings for each order's department when order
                // statuses are recomputed.
                var appSettings = new AppSettingsManager(w8Ctx);

                foreach (var refundRequest in refundRequests)
                {
                    try
                    {
                        // The returned refund payments are only added to the context below, after
                        // their affected ids have been gathered.
                        var refundPayments = await paymentManager.ProcessRefundRequestAsync(
                            refundRequest,
                            demoMode);

                        // Collects the distinct non-null order ids from every detail of every
                        // refund; details with OrderID 7, 7 and null give [7]. The invoice ids
                        // below are collected the same way.
                        var affectedOrderIds = refundPayments.SelectMany(payment =>
                            payment.PaymentDetails).Where(pd => pd.OrderID != null)
                            .Select(pd => pd.OrderID.Value).Distinct().ToList();

                        var affectedInvoiceIds = refundPayments.SelectMany(pd => pd.PaymentDetails)
                            .Where(pd => pd.InvoiceID != null).Select(pd => pd.InvoiceID.Value).Distinct()
                            .ToList();

                        // One transaction per refund request. If anything throws before Commit,
                        // disposing the transaction rolls back this request's rows, while rows
                        // from earlier requests are already committed.
                        using (var sqlTransaction = w8Ctx.Database.BeginTransaction())
                        {
                            w8Ctx.Payments.AddRange(refundPayments);
                            // The refund rows are written inside the transaction before any order
                            // or invoice status is recalculated.
                            await w8Ctx.SaveChangesAsync();

                            if (refundRequest.UpdateOrderPaidStatus == true)
                            {
                                // Lines and Project are loaded with each order before its status
                                // is recalculated.
                                var affectedOrders = w8Ctx.Orders.Include(order => order.OrderLines)
                                    .Include(order => order.Project).Where(
                                    order => affectedOrderIds.Contains(order.Id)).ToList();

                                if (affectedOrderIds.Count > 0)
                                {
                                    if (refundRequest.UpdateOrderPaidStatus == true)
                                    {
                                        foreach (var order in affectedOrders)
                                        {
                                            // Each order is recalculated with the price settings
                                            // of its own department.
                                            order.UpdatePaymentStatus(
                                                w8Ctx,
                                                true,
                                                appSettings.GetPriceCalcSettings(
                                                    order.DepartmentId,
                                                    true
                                                )
                                            );
                                        }
                                    }
                                }

                                if (affectedInvoiceIds.Count > 0)
                                {
                                    if (refundRequest.UpdateOrderPaidStatus == true)
                                    {
                                        // Only invoices that a refund detail referenced are loaded
                                        // and updated.
                                        var affectedInvoices = w8Ctx.Invoices.Where(
                                           invoice => affectedInvoiceIds.Contains(invoice.Id)).ToList();

                                        foreach (var invoice in affectedInvoices)
                                        {
                                            await invoice.UpdatePaymentStatusAsync(w8Ctx);
                                        }
                                    }
                                }
                            }

                            // Saves the status changes made above, so they commit together with
                            // the refund rows.
                            w8Ctx.SaveChanges();
                            sqlTransaction.Commit();
                        }

                        // Results are added only after Commit, so an empty list in the catch means
                        // no earlier request in this batch was committed.
                        paymentResults.AddRange(refundPayments.Select(refund => new PaymentResultView(refund)));
                    }
                    catch (Exception ex)
                    {
                        // Nothing has been committed yet, so the error goes straight back to the caller.
                        if (paymentResults.Count == 0) throw;
                        // Earlier refunds are already committed, so stop here and report those and this
                        // request's error to the caller.
                        paymentResults.Add(new PaymentResultView((CreatePaymentRequest)null, new ErrorResultView("Unable to process refund", "Exception thrown while attempting to process refund request", ex)));
                        break;
                    }
                }
            }

            // The status is 200 even when the last entry is an error for a request that did not
            // complete.
            SearchResultsView<PaymentResultView> paymentResultResponse = new SearchResultsView<PaymentResultView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = 1,
                        PageSize = paymentResults.Count,
                        TotalResults = paymentResults.Count,
                        RecordsReturned = paymentResults.Count
                    },
                    Results = paymentResults.ToArray()
                };

            return Ok(paymentResultResponse);
        }

        [HttpGet("TelretiaPay/ProcessingFee")]
        [ProducesResponseType(typeof(ChargePayTokenView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetProcessingFeeAsync(
            [FromRoute] int locationId,
            [FromQuery] double? chargeAmount,
            [FromQuery] int? departmentId
        )
        {
            // Both values are nullable so a missing parameter gives this input error instead of a
            // model binding default.
            if (chargeAmount == null || departmentId == null)
            {
                throw new InvalidInputException("Both chargeAmount and departmentId " +
                    "are required query parameters for this request");
            }
            double processingFee = 0.0;

            using (var w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                // FindAsync looks the department up by primary key within this location's context.
                Departments? department = await w8Ctx.Departments.FindAsync(departmentId);
                if (department == null)
                {
                    throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");
                }

                // The fee is computed in decimal, using the context's NumericDbVersion, and then
                // converted to double.
                processingFee = (double)department.GetCardProcessingFee(
                    Convert.ToDecimal(chargeAmount.Value),
                    w8Ctx.NumericDbVersion
                );
            }

            // TotalAmount is summed in double before the cast; for example, a charge of 100 with a
            // fee of 2.9 gives 102.9.
            var paymentResponse = new ChargePayTokenView()
            {
                NetAmount = (decimal)chargeAmount.Value,
                ProcessingFee = (decimal)processingFee,
                TotalAmount = (decimal)(chargeAmount.Value + processingFee)
            };

            return Ok(paymentResponse);
        }
    }
}
