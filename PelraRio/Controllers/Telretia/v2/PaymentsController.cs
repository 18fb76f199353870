using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using PelraRio.Common.Helpers;
using Microsoft.Data.SqlClient;
using PelraRio.Security.Authorization;


namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/{locationId}/payments")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class PaymentsController : Controller
    {
        private readonly iW8Bundle _ixdero;
        public PaymentsController(iW8Bundle ixdero)
        {
            _ixdero = ixdero;
        }

        ///<Summary>
        /// Gets search result page for payments at the specified location, based on the provided search parameters. This search does not support any dynamic filtering of the results
        ///</Summary>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<PaymentSlimView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetPaymentsAsync([FromRoute] int locationId,
            [FromQuery] int? invoiceId = null, [FromQuery] int? orderId = null,
            [FromQuery] PaymentTypes? paymentType = null, 
            [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null,
            [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            //while not required for the process, we do need to know who the caller is for logging purposes
            await _ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId, true);

            SearchResultsView<PaymentSlimView> results;
            using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId,true))
            {
                var payments = w8Ctx.Payments.Include(payment => payment.PaymentDetails).AsQueryable();
                //start building the payment list
                if (paymentType.HasValue) payments = payments.Where(payment => payment.Type == paymentType.Value);
                if (startDate.HasValue) payments = payments.Where(payment => payment.PaymentDateTime >= startDate.Value);
                if (endDate.HasValue) payments = payments.Where(payment => payment.PaymentDateTime <= endDate.Value);

                //if searching by orderId or invoiceId, 
                if (invoiceId.HasValue || orderId.HasValue)
                {
                    List<int> paymentIds = new List<int>();
                    //Because of how payment's prescribed workflow handles this data, we need to first search payment details for the referenced Invoice/Order
                    var paymentDetails = w8Ctx.PaymentDetails.AsQueryable();
                    if (invoiceId.HasValue) paymentDetails = paymentDetails.Where(pd => pd.InvoiceID == invoiceId.Value);
                    if (orderId.HasValue) paymentDetails = paymentDetails.Where(pd => pd.OrderID == orderId);

                    //this will give us a list of actual payment ids we can then apply as a filter on the main payment list that was started (so that filter order is respected)
                    paymentIds = paymentDetails.Select(pd => pd.PaymentID).ToList();
                    payments = payments.Where(payment => paymentIds.Contains(payment.Id));
                }

                PaymentEntity? netEntity = null;
                int? entityId = null;
                if (orderId.HasValue)
                {
                    netEntity = PaymentEntity.Order;
                    entityId = orderId;
                } else if (invoiceId.HasValue)
                {
                    netEntity = PaymentEntity.Invoice;
                    entityId = invoiceId;
                }

                //Now that base payment list has been filtered, build the search/page
                results = new SearchResultsView<PaymentSlimView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = payments.Count()
                    },
                    //Just get the payment records, no related (like details) records are needed
                    Results = payments.OrderBy(payment => payment.Id).Skip(pageSize * (page - 1)).Take(pageSize)
                        .Select(payment => new PaymentSlimView(payment, netEntity, entityId)).ToArray()
                };
            }
            results.MetaData.RecordsReturned = results.Results.Count();

            return Ok(results);
        }

        ///<Summary>
        /// Gets the specified payment at the specified location, including its details with the referenced orders and invoices
        ///</Summary>
        [HttpGet("{paymentId}")]
        [ProducesResponseType(typeof(PaymentView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetPaymentByIdAsync([FromRoute] int locationId, [FromRoute] int paymentId,
            [FromQuery] PaymentEntity? netEntity = null, [FromQuery] int? netEntityId = null)
        {
            await _ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId, true);

            PaymentView result = null;
            using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                Payments payment = w8Ctx.Payments
                    .Include(p => p.PaymentDetails).ThenInclude(paymentDetails => paymentDetails.Order)
                    .Include(p => p.PaymentDetails).ThenInclude(paymentDetails => paymentDetails.Invoice)
                    .SingleOrDefault(p => p.Id == paymentId);
                if (payment == null) throw new EntityNotFoundException($"Unable to locate payment by id {paymentId}");

                result = new PaymentView(payment, netEntity, netEntityId);
            }

            return Ok(result);
        }


        ///<Summary>
        /// Gets search result page of refund payments for the specified payment at the specified location, based on the provided search parameters. This search does not support any dynamic filtering of the results
        ///</Summary>
        [HttpGet("{paymentId}/Refunds")]
        [ProducesResponseType(typeof(SearchResultsView<PaymentView>), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetPaymentRefundsAsync([FromRoute] int locationId, [FromRoute] int paymentId,
            [FromQuery] int? invoiceId = null, [FromQuery] int? orderId = null,
            [FromQuery] PaymentTypes? paymentType = null,
            [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null,
            [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            //while not required for the process, we do need to know who the caller is for logging purposes
            await _ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId, true);

            SearchResultsView<PaymentView> results;
            using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId,true))
            {
                var payments = w8Ctx.Payments.Include(payment => payment.PaymentDetails).Where(payment => payment.RefundForID == paymentId);
                //start building the payment list
                if (paymentType.HasValue) payments = payments.Where(payment => payment.Type == paymentType.Value);
                if (startDate.HasValue) payments = payments.Where(payment => payment.PaymentDateTime >= startDate.Value);
                if (endDate.HasValue) payments = payments.Where(payment => payment.PaymentDateTime <= endDate.Value);

                //if searching by orderId or invoiceId, 
                if (invoiceId.HasValue || orderId.HasValue)
                {
                    List<int> paymentIds = new List<int>();
                    //Because of how payment's prescribed workflow handles this data, we need to first search payment details for the referenced Invoice/Order
                    var paymentDetails = w8Ctx.PaymentDetails.AsQueryable();
                    if (invoiceId.HasValue) paymentDetails = paymentDetails.Where(pd => pd.InvoiceID == invoiceId.Value);
                    if (orderId.HasValue) paymentDetails = paymentDetails.Where(pd => pd.OrderID == orderId);

                    //this will give us a list of actual payment ids we can then apply as a filter on the main payment list that was started (so that filter order is respected)
                    paymentIds = paymentDetails.Select(pd => pd.PaymentID).ToList();
                    payments = payments.Where(payment => paymentIds.Contains(payment.Id));
                }

                PaymentEntity? netEntity = null;
                int? entityId = null;
                if (orderId.HasValue)
                {
                    netEntity = PaymentEntity.Order;
                    entityId = orderId;
                }
                else if (invoiceId.HasValue)
                {
                    netEntity = PaymentEntity.Invoice;
                    entityId = invoiceId;
                }
                //Now that base payment list has been filtered, build the search/page
                results = new SearchResultsView<PaymentView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = payments.Count()
                    },
                    //Just get the payment records, no related (like details) records are needed
                    Results = payments.OrderBy(payment => payment.Id).Skip(pageSize * (page - 1)).Take(pageSize)
                        .Select(payment => new PaymentView(payment, netEntity, entityId)).ToArray()
                };
            }
            results.MetaData.RecordsReturned = results.Results.Count();

            return Ok(results);
        }

        ///<Summary>
        /// Creates new payments using the payment processing engine. Requests can be processed in demo mode by system users
        ///</Summary>
        [HttpPost]
        [ProducesResponseType(typeof(SearchResultsView<PaymentResultView>), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> CreatePaymentsAsync([FromRoute] int locationId, [FromBody] List<CreatePaymentRequest> paymentRequests,[FromQuery]bool demoMode = false)
        {
            //NOTE: For auditing purposes, we need to know who the caller is for the login process. Only Telretia Employees are allowed while in demo mode
            AuthResult currentSession = await _ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId, true);
            if (demoMode && !currentSession.IsTelretiaEmployee) 
                throw new SessionInvalidException("Demo mode is only available for Telretia Employee sessions");

            PaymentsManager paymentManager = new PaymentsManager(currentSession, this.Request, _ixdero.DbContext, locationId);
            //payment processing engine will log errors per request, no need going crazy up here with a try/catch. Just return the engine processed list instead
            List<PaymentResultView> newPayments = new List<PaymentResultView>();

            foreach (CreatePaymentRequest paymentRequest in paymentRequests)
            {
                try
                {
                    newPayments.Add(new PaymentResultView(paymentRequest,
                        await paymentManager.CreatePaymentAsync(paymentRequest, demoMode)));
                } catch (Exception ex)
                {
                    if (ex is IScaleitException)
                        newPayments.Add(new PaymentResultView(paymentRequest, ex as IScaleitException));
                    else
                    {
                        ErrorResultView errorInfo = new ErrorResultView("Unable to process payment", 
                            "Exception thrown while attempting to process payment request", ex);
                        newPayments.Add(new PaymentResultView(paymentRequest, errorInfo));
                    }
                }
            }

            SearchResultsView<PaymentResultView> response = new SearchResultsView<PaymentResultView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = 1,
                    PageSize = newPayments.Count(),
                    TotalResults = newPayments.Count(),
                    RecordsReturned = newPayments.Count()
                },
                Results = newPayments.ToArray()
            };

            //if there was at least one payment successful, return a 201
            if (newPayments.Any(p => p.IsSuccessful)) return Created(string.Empty, response);
            //otherwise, return a standard 200 as caller should examine results to determine issue (as this is basically individual request statues)
            return Ok(response);
        }

        ///<Summary>
        /// Creates new payment refund for specified payment using the payment processing engine. Requests can be processed in demo mode by system users
        ///</Summary>
        [HttpPost("{paymentId}/Refund")]
        [ProducesResponseType(typeof(SearchResultsView<PaymentResultView>), 201)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> CreatePaymentRefund([FromRoute] int locationId, [FromRoute] int paymentId, [FromBody] List<CreatePaymentRefundRequest> refundRequests, [FromQuery] bool? demoMode = false)
        {
            //NOTE: For auditing purposes, we need to know who the caller is for the login process. Only Telretia Employees are allowed while in demo mode
            AuthResult currentSession = await _ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId, true);
            if (demoMode == true && !currentSession.IsTelretiaEmployee)
                throw new SessionInvalidException("Demo mode is only available for Telretia Employee sessions");

            List<PaymentResultView> paymentResults = new List<PaymentResultView>();
            if (refundRequests.Any(req => req.PaymentId != null && req.PaymentId != paymentId)) throw new InvalidInputException("Request body indicated a payment id other than the payment specified in the route");
            refundRequests.ForEach(req =>
            {
                req.PaymentId ??= paymentId;
                req.UpdateOrderPaidStatus ??= true;
            });

            using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId, false))
            {
                PaymentsManager paymentManager = new PaymentsManager(currentSession, this.Request, w8Ctx);

                AppSettingsManager appSettings = new AppSettingsManager(w8Ctx);
                foreach (CreatePaymentRefundRequest refundRequest in refundRequests)
                {
                    try
                    {
                        List<Payments> refundPayments = await paymentManager.ProcessRefundRequestAsync(refundRequest, demoMode);
                        //now need to update the paid status of any refunded orders/invoices
                        List<int> affectedOrderIds = refundPayments.SelectMany(payment => payment.PaymentDetails).Where(pd => pd.OrderID != null).Select(pd => pd.OrderID.Value).Distinct().ToList();
                        List<int> affectedInvoiceIds = refundPayments.SelectMany(payment => payment.PaymentDetails).Where(pd => pd.InvoiceID != null).Select(pd => pd.InvoiceID.Value).Distinct().ToList();

                        using (IDbContextTransaction sqlTransaction = w8Ctx.Database.BeginTransaction())
                        {
                            //save changes from manager (without making changes yet)
                            w8Ctx.Payments.AddRange(refundPayments);
                            await w8Ctx.SaveChangesAsync();
                            //NOTE: By refunding a payment, we are deciding to change the truth of data contained in TelreTia 1.0, so WE'LL have to mirror the changes in 1.0 (when the caller specifies they'd like to do so)
                            if (refundRequest.UpdateOrderPaidStatus == true)
                            {
                                List<Orders> affectedOrders = w8Ctx.Orders.Include(order => order.OrderLines).Include(order => order.Project).Where(order => affectedOrderIds.Contains(order.Id)).ToList();
                                //update referenced orders
                                if (affectedOrderIds.Count > 0)
                                    if (refundRequest.UpdateOrderPaidStatus == true)
                                        foreach (Orders order in affectedOrders) order.UpdatePaymentStatus(w8Ctx, true, appSettings.GetPriceCalcSettings(order.DepartmentId, true));


                                //same for invoices
                                if (affectedInvoiceIds.Count > 0)
                                    if (refundRequest.UpdateOrderPaidStatus == true)
                                    {
                                        List<Invoices> affectedInvoices = w8Ctx.Invoices.Where(invoice => affectedInvoiceIds.Contains(invoice.Id)).ToList();
                                        foreach (Invoices invoice in affectedInvoices) await invoice.UpdatePaymentStatusAsync(w8Ctx);
                                    }
                            }

                            //save changes
                            w8Ctx.SaveChanges();

                            //now can commit transaction
                            sqlTransaction.Commit();

                            //interesting side note, the finalize process for orders/invoices could cause the status for the refunded payment to change in the database,
                            //but the refundPayments list we pass back wouldn't be updated with the new databse statuses since thats a 1.0 thing. Rather than calling a 
                            //get request for the the refund IDs created, we are just going to tell the caller the payment went through if we made it this far. 
                            //That simplifies the implementation and should be OK since we're in a successful SQL Transaction block
                            //caller needs to be in charge of periodically re-querying to make sure nothing has changed status wise (if successful in 1.0...)
                            paymentResults.AddRange(refundPayments.Select(refund => new PaymentResultView(refund)));
                        }
                    }
                    catch (Exception ex)
                    {
                        //nothing has been committed yet, so the error can go straight back to the caller
                        if (paymentResults.Count == 0) throw;
                        //earlier refunds are already committed, so stop here and report those and this request's error to the caller
                        paymentResults.Add(new PaymentResultView((CreatePaymentRequest)null, new ErrorResultView("Unable to process refund", "Exception thrown while attempting to process refund request", ex)));
                        break;
                    }

                }
            }

            //some payments might have failed to process so we could be sending back a 200... but the caller should know to look through individual request statues to determine issue
            SearchResultsView<PaymentResultView> response = new SearchResultsView<PaymentResultView>()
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
            return Ok(response);
        }

        [HttpGet("TelretiaPay/ProcessingFee")]
        [ProducesResponseType(typeof(ChargePayTokenView), 200)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetProcessingFeeAsync([FromRoute] int locationId, [FromQuery] double? chargeAmount, [FromQuery] int? departmentId)
        {
            if (!chargeAmount.HasValue || !departmentId.HasValue) throw new InvalidInputException("Both chargeAmount and departmentId are required query parameters for this request");
            double processingFee = 0;
            using (var w8Ctx = _ixdero.CreateW8Context(locationId, true))
            {
                var department = await w8Ctx.Departments.FindAsync(departmentId);
                if (department == null) throw new EntityNotFoundException($"Unable to locate department by id {departmentId}");

                processingFee = (double)department.GetCardProcessingFee(Convert.ToDecimal(chargeAmount.Value),w8Ctx.NumericDbVersion);
            }

            ChargePayTokenView processingFeeView = new ChargePayTokenView()
            {
                NetAmount = (decimal)chargeAmount.Value,
                ProcessingFee = (decimal)processingFee,
                TotalAmount = (decimal)(chargeAmount.Value + processingFee)
            };

            return Ok(processingFeeView);
        }
    }
}
