/*
 * Creates payment and refund records in the weighing-system context, choosing the path by the
 * entity a request applies to: invoices, orders or a client balance. Payment paths load the target
 * entities, check the amount against their totals, and build one Payments row with PaymentDetails
 * rows spreading the amount over orders. They save it, then recompute payment status and save
 * again. Refund paths load earlier payments and their refunds, work out what is still refundable,
 * and return negative Payments and PaymentDetails rows without adding or saving them.
 * Client-balance payments and refunds also move the client's Balance and record the new balance on
 * the payment row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;
using PelraRio.Common.Enums;
using PelraRio.Common.Extensions;
using static PelraRio.Common.BOExtensions.WeighingSystem.OrderExtensions;

namespace PelraRio.Common.BOExtensions.Managers
{
    /// <summary>
    /// One instance works against a single context, request and auth result. Payment methods save
    /// that shared context themselves, while refund methods only build rows and leave saving to
    /// whoever holds the same context.
    /// </summary>
    public class PaymentsManager
    {
        /// <summary>
        /// Context used by every query and save in this class, either passed in or built for a
        /// location by the second constructor.
        /// </summary>
        private readonly WeighingSystemContext _w8Ctx;
        /// <summary>
        /// Request whose "origin" header is copied into HostName on each created row; the
        /// payment-creation paths read it without a null check, so they need a non-null request.
        /// </summary>
        private readonly HttpRequest _httpContext;
        /// <summary>
        /// Supplies the portal-account flag that gates refunds and non-balance payments, and the
        /// Email and Id stamped as IW8UserName and IW8UserID.
        /// </summary>
        private readonly Security.Authorization.AuthResult _auth;

        /// <summary>
        /// When set, its underlying DbTransaction is passed to the raw SQL lookups; when null,
        /// those lookups get null as their transaction argument.
        /// </summary>
        public IDbContextTransaction SqlTransaction;
        
        public PaymentsManager(Security.Authorization.AuthResult auth, HttpRequest request, WeighingSystemContext w8Ctx)
        {
            _auth = auth;
            _w8Ctx = w8Ctx;
            _httpContext = request;
        }

        /// <summary>
        /// Builds its own context for the given location through ContextBuilder instead of taking
        /// one, so this instance's context is separate from any context the caller holds.
        /// </summary>
        public PaymentsManager(Security.Authorization.AuthResult auth, HttpRequest request, iW8SettingsSecurityContext iw8Ctx, int locationId)
        {
            _auth = auth;
            _httpContext = request;
            _w8Ctx = ContextBuilder.CreateW8Context(locationId, iw8Ctx, false);
        }
        
        /// <summary>
        /// Routes on ApplyToEntity: Invoice and Order pay those entities, and Payment adds funds to
        /// a client balance. Any other value throws NotImplementedException.
        /// </summary>
        public async Task<Payments> CreatePaymentAsync(CreatePaymentRequest paymentRequest, bool? demoMode = false)
        {
            switch (paymentRequest.ApplyToEntity)
            {
                case PaymentEntity.Invoice:
                    return await CreatePaymentForInvoiceAsync(paymentRequest, demoMode);
                case PaymentEntity.Order:
                    return await CreatePaymentForOrderAsync(paymentRequest, demoMode);
                case PaymentEntity.Payment:
                    return await CreatePaymentForClientBalanceAsync(paymentRequest, demoMode);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The portal-account check runs before any lookup, so portal sessions are rejected for
        /// every refund entity type.
        /// </summary>
        public async Task<List<Payments>> ProcessRefundRequestAsync(CreatePaymentRefundRequest refundRequest, bool? demoMode = false)
        {
            if (_auth.IsPortalAccount)
                throw new InsufficientPermissionsException("Portal accounts are not allowed to issue refunds");
            
            switch (refundRequest.EntityType)
            {
                case RefundPaymentEntity.Invoice:
                    return await CreateRefundForInvoiceAsync(refundRequest, demoMode);
                case RefundPaymentEntity.Order:
                    return await CreateRefundForOrderAsync(refundRequest, demoMode);
                case RefundPaymentEntity.Payment:
                    return await CreateRefundForPaymentAsync(refundRequest, demoMode);
                default:
                    throw new NotImplementedException();
            }
        }

        #region Refund methods

        /// <summary>
        /// Finds every live payment with a detail on the invoice, splits them into originals and
        /// earlier refunds, and settles the refund amount. It then walks the originals in load
        /// order, building one negative refund Payments row per payment from per-order details
        /// until the amount is used up.
        /// </summary>
        private async Task<List<Payments>> CreateRefundForInvoiceAsync(CreatePaymentRefundRequest refundRequest, bool? demoMode = false)
        {
            var newRefundEntries = new List<Payments>();
            
            // Locate all payments that apply to the requested invoice
            var invoicePaymentIds =
                _w8Ctx.Database.ExecuteScalarCollection<int>(
                    $"SELECT _payment.ID FROM Payments AS _payment LEFT JOIN PaymentDetails AS _paymentDetail ON _payment.ID = _paymentDetail.PaymentID " +
                    $"WHERE _paymentDetail.InvoiceID = {refundRequest.EntityId} " +
                    $"AND _payment.RecordDeleted <> 1 AND _paymentDetail.RecordDeleted <> 1", SqlTransaction?.GetDbTransaction());

            // Locate all payments that apply to the requested invoice
            var invoicePayments = await _w8Ctx.Payments.AsNoTracking()
                .Include(payment => payment.PaymentDetails)
                .Include(payment => payment.Client)
                .Where(payment => invoicePaymentIds.Contains(payment.Id))
                .ToListAsync();
            
            // Refunds are Payments rows whose RefundForID points at the original payment; the
            // branch below separates them from the originals they refund.
            var existingRefunds = default(List<Payments>);

            // With a PaymentId, only that payment (if it is an original) can be refunded and only
            // its own refunds count; without one, every original tied to the invoice is a
            // candidate.
            if (refundRequest.PaymentId.HasValue)
            {
                existingRefunds = invoicePayments
                    .Where(payment => payment.RefundForID == refundRequest.PaymentId).ToList();
                
                invoicePayments = invoicePayments.Where(
                    payment => payment.RefundForID == null && payment.Id == refundRequest.PaymentId).ToList();
            }
            else
            {
                existingRefunds = invoicePayments.Where(payment => payment.RefundForID != null).ToList();
                invoicePayments = invoicePayments.Where(payment => payment.RefundForID == null).ToList();
            }
            
            // Sums only details for this invoice, since one payment can cover several. Example: a
            // payment with details 100 for invoice 7 and 50 for invoice 8 adds 100 when refunding
            // invoice 7.
            var requestedTotalAmount = invoicePayments
                .SelectMany(payments => payments.PaymentDetails)
                .Where(pd => pd.InvoiceID == refundRequest.EntityId)
                .Sum(pd => pd.Amount);

            // Refund details are stored as negative amounts, so the absolute value of their sum is
            // the total already refunded, e.g. -30 and -20 give 50.
            var refundedTotalAmount = Math.Abs(existingRefunds
                .SelectMany(refunds => refunds.PaymentDetails)
                .Where(pd => pd.InvoiceID == refundRequest.EntityId)
                .Sum(pd => pd.Amount));
            
            // Handle partial refunds
            var refundAmount = 0M;
            var refundOrderIds = default(List<int>);

            // Three ways to settle the amount. With refund items, Amount must equal the items'
            // total plus TelretiaPay fees, or is set to it; with only Amount, it may not exceed
            // paid minus refunded; with neither, the full remainder is refunded and written back
            // into the request.
            if (refundRequest.RefundItems != null)
            {
                var processingFeeTotal = 0M;
                
                // Order ids named by the refund items; they narrow both the candidate payments
                // here and the orders each payment refunds in the loop below.
                refundOrderIds = refundRequest.RefundItems.Select(itm => itm.OrderId).ToList();

                var paymentIdsWithRefundOrders = invoicePayments
                    .SelectMany(payment => payment.PaymentDetails)
                    .Where(paymentDetail => paymentDetail.OrderID.HasValue && refundOrderIds.Contains(paymentDetail.OrderID.Value))
                    .Select(paymentDetail => paymentDetail.PaymentID)
                    .ToList();

                // Keeps only payments that paid at least one of the requested orders, so fees and
                // refunds come only from those.
                invoicePayments = invoicePayments.Where(payment => paymentIdsWithRefundOrders.Contains(payment.Id)).ToList();

                // Only TelretiaPay payments contribute their processing fee. Example: items of 40
                // and 60 with one such payment carrying a fee of 3 require Amount to be 103.
                processingFeeTotal = invoicePayments
                    .Where(payment => payment.Type == PaymentTypes.TelretiaPay)
                    .Sum(payment => payment.ProcessingFee);

                var refundItemsTotal = 0M;

                foreach (var refundItem in refundRequest.RefundItems)
                    refundItemsTotal += refundItem.RefundAmount;

                if (refundRequest.Amount != null)
                {
                    if (refundRequest.Amount != refundItemsTotal + processingFeeTotal)
                        throw new InvalidInputException(
                            $"Requested refund amount of ${refundRequest.Amount} does not equal the sum of the amount in refund items provided (${refundItemsTotal})");
                }
                else
                    refundRequest.Amount = refundItemsTotal + processingFeeTotal;

                refundAmount = refundRequest.Amount.Value;
            }
            else if (refundRequest.Amount != null)
            {
                // Example: 200 paid and 50 already refunded leave 150 refundable, so a request for
                // 160 throws while 150 passes.
                if (refundRequest.Amount > requestedTotalAmount - refundedTotalAmount)
                    throw new InvalidInputException(
                        $"Requested refund amount of ${refundRequest.Amount} exceeds the total refundable amount of ${requestedTotalAmount - refundedTotalAmount}");
                
                refundAmount = refundRequest.Amount.Value;
            }
            else
                refundRequest.Amount = refundAmount = requestedTotalAmount - refundedTotalAmount;

            // Holds the fee of the payment currently being refunded; it is reassigned for each
            // payment before its refund row is built.
            var processingFee = 0M;
            
            // First pass, we determine how our refund will be distributed across the payment details. 
            // Historical data-sets may have payments occur 1:many times from the same card-token / authorization,
            // and we need to ensure we don't over-refund any amount 
            foreach (var payment in invoicePayments)
            {
                // Once the whole amount is distributed, later payments get no refund row.
                if (refundAmount == 0M)
                    break;
                
                var previousRefunds = existingRefunds.Where(refund => refund.RefundForID == payment.Id).ToList();
                // What this payment can still give back for this invoice after its own earlier
                // refunds, as computed by GetRefundableAmount; payments with nothing left are
                // skipped.
                var paymentAmount = payment.GetRefundableAmount(previousRefunds, refundRequest.EntityType, refundRequest.EntityId);

                // Only TelretiaPay refunds carry the original processing fee, negated on the
                // refund row; other types record zero.
                processingFee = payment.Type == PaymentTypes.TelretiaPay ? payment.ProcessingFee : 0M;
                
                if (paymentAmount > 0)
                {
                    // Every detail of this payment for the invoice is expected to carry an
                    // OrderID, since .Value throws InvalidOperationException on a null one.
                    var paymentOrderIds = payment.PaymentDetails
                        .Where(pd => pd.InvoiceID == refundRequest.EntityId)
                        .Select(pd => pd.OrderID.Value)
                        .ToList();

                    // With refund items, only the listed orders are refunded from this payment.
                    if (refundRequest.RefundItems != null)
                        paymentOrderIds = paymentOrderIds.Where(paymentOrderId => refundOrderIds.Contains(paymentOrderId)).ToList();

                    var refundDetails = new List<PaymentDetails>();

                    foreach (var orderId in paymentOrderIds)
                    {
                        // Null when no refund items were given or this order is not among them, in
                        // which case only the clamp below applies.
                        var refundItem = refundRequest.RefundItems?.FirstOrDefault(itm => itm.OrderId == orderId);
                        var orderRefundableAmount = payment.GetRefundableAmount(previousRefunds,
                            RefundPaymentEntity.Order, orderId);

                        // Caps each order at what is still left to refund. Example: an order with
                        // 80 refundable and 50 remaining gets 50.
                        if (orderRefundableAmount > refundAmount)
                            orderRefundableAmount = refundAmount;

                        // The item's amount only drives this check; the detail row below records
                        // the capped order amount.
                        if (refundItem != null && refundItem.RefundAmount > orderRefundableAmount)
                            throw new InvalidInputException(
                                $"The requested refund amount of ${refundItem.RefundAmount} exceeds the amount available of the order (${orderRefundableAmount})");

                        // One negative Refund detail per order, tied to both the order and the
                        // invoice being refunded.
                        refundDetails.Add(new PaymentDetails
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ClientID = payment.ClientId ?? 0,
                            UserID = 0,
                            OrderID = orderId,
                            InvoiceID = refundRequest.EntityId.Value,
                            Amount = orderRefundableAmount * -1,
                            Type = PaymentDetailsType.Refund,
                            HostName = _httpContext?.Headers["origin"],
                            State = "Complete"
                        });

                        // Lowers the amount still to distribute, which the check at the top of the
                        // outer loop uses to stop early.
                        refundAmount -= orderRefundableAmount;
                    }

                    // A payment whose orders yielded no details gets no refund row at all.
                    if (refundDetails.Count != 0)
                    {
                        // Value is the sum of the negative details, and RefundForID links the
                        // refund back to the payment it reverses so later runs count it as an
                        // existing refund.
                        var newRefund = new Payments
                        {
                            RecordDeleted = false,
                            RecordCreated = DateTime.UtcNow,
                            OrderId = payment.OrderId,
                            ClientId = payment.ClientId,
                            PaymentDateTime = DateTime.UtcNow,
                            CheckNumber = payment.CheckNumber,
                            Value = refundDetails.Sum(detail => detail.Amount),
                            ProcessingFee = processingFee * -1,
                            ValueFromClientBalance = 0M,
                            Balance = 0M,
                            Remarks = "Payment refunded online (v3)",
                            HostName = _httpContext?.Headers["origin"],
                            Type = payment.Type,
                            RefundForID = payment.Id,
                            IW8UserName = _auth?.AccountTemplate.Email,
                            IW8UserID = _auth?.AccountTemplate.Id,
                            PaymentDetails = refundDetails
                        };
                        
                        // Handle balance addition here since we're manually instantiating the payment payload
                        if (payment.Type == PaymentTypes.ClientBalance)
                        {
                            // The payment was loaded without tracking, so the client is attached
                            // so that its changed Balance can be saved later. The refund Value is
                            // negative, so Math.Abs adds it back: balance 20 plus a -30 refund
                            // gives 50, also recorded on the refund.
                            _w8Ctx.Clients.Attach(payment.Client);
                            payment.Client.Balance += Math.Abs(newRefund.Value);
                            newRefund.Info = $"Balance Deduction";
                            newRefund.Balance = payment.Client.Balance ?? 0M;
                        }
                        
                        newRefundEntries.Add(newRefund);
                    }
                }
            }

            // The refund rows are neither added to the context nor saved here; only attached
            // clients are tracked by the context.
            return newRefundEntries;
        }
        
        /// <summary>
        /// Works like the invoice refund but scoped to one order, with no refund items or
        /// processing fees. Each refunded payment gets one refund row with one detail, walking
        /// payments in load order until the amount is used up.
        /// </summary>
        private async Task<List<Payments>> CreateRefundForOrderAsync(CreatePaymentRefundRequest refundRequest, bool? demoMode = false)
        {
            var newRefundEntries = new List<Payments>();
            
            // Locate all payments that apply to the requested order
            var orderPaymentIds =
                _w8Ctx.Database.ExecuteScalarCollection<int>(
                    $"SELECT _payment.ID FROM Payments AS _payment LEFT JOIN PaymentDetails AS _paymentDetail ON _payment.ID = _paymentDetail.PaymentID " +
                    $"WHERE _paymentDetail.OrderID = {refundRequest.EntityId} " +
                    $"AND _payment.RecordDeleted <> 1 AND _paymentDetail.RecordDeleted <> 1", SqlTransaction?.GetDbTransaction());

            // Locate all payments that apply to the requested order
            var orderPayments = await _w8Ctx.Payments.AsNoTracking()
                .Include(payment => payment.PaymentDetails)
                .Include(payment => payment.Client)
                .Where(payment => orderPaymentIds.Contains(payment.Id))
                .ToListAsync();
            
            // Same split as the invoice path: a PaymentId restricts refunding to that one original
            // and its own earlier refunds.
            var existingRefunds = default(List<Payments>);

            if (refundRequest.PaymentId.HasValue)
            {
                existingRefunds = orderPayments
                    .Where(payment => payment.RefundForID == refundRequest.PaymentId).ToList();
                
                orderPayments = orderPayments.Where(
                    payment => payment.RefundForID == null && payment.Id == refundRequest.PaymentId).ToList();
            }
            else
            {
                existingRefunds = orderPayments.Where(payment => payment.RefundForID != null).ToList();
                orderPayments = orderPayments.Where(payment => payment.RefundForID == null).ToList();
            }
            
            // Only details for this order count, since a payment can cover several orders.
            var requestedTotalAmount = orderPayments
                .SelectMany(payments => payments.PaymentDetails)
                .Where(pd => pd.OrderID == refundRequest.EntityId)
                .Sum(pd => pd.Amount);

            // Refund details are negative, so the absolute value gives the positive amount already
            // refunded for this order.
            var refundedTotalAmount = Math.Abs(existingRefunds
                .SelectMany(refunds => refunds.PaymentDetails)
                .Where(pd => pd.OrderID == refundRequest.EntityId)
                .Sum(pd => pd.Amount));
            
            // Handle partial refunds
            var refundAmount = 0M;

            // Unlike the invoice path, the request's Amount is not written back when left empty;
            // the full remaining amount is used directly.
            if (refundRequest.Amount != null)
            {
                if (refundRequest.Amount > requestedTotalAmount - refundedTotalAmount)
                    throw new InvalidInputException(
                        $"Requested refund amount of ${refundRequest.Amount} exceeds the total refundable amount of ${requestedTotalAmount - refundedTotalAmount}");
                
                refundAmount = refundRequest.Amount.Value;
            }
            else
                refundAmount = requestedTotalAmount - refundedTotalAmount;
            
            // First pass, we determine how our refund will be distributed across the payment details. 
            // Historical data-sets may have payments occur 1:many times from the same card-token / authorization,
            // and we need to ensure we don't over-refund any amount 
            foreach (var payment in orderPayments)
            {
                // Stops as soon as the requested amount has been spread over earlier payments.
                if (refundAmount == 0M)
                    break;
                
                var previousRefunds = existingRefunds.Where(refund => refund.RefundForID == payment.Id).ToList();
                // What this payment can still return for this order after its own earlier refunds.
                var paymentAmount = payment.GetRefundableAmount(previousRefunds, refundRequest.EntityType, refundRequest.EntityId);
                
                if (paymentAmount > 0)
                {
                    // Example: payments with 60 and 100 refundable and a request for 120 give
                    // refunds of 60 and then 60.
                    if (paymentAmount > refundAmount)
                        paymentAmount = refundAmount;
                    
                    // The single detail takes its InvoiceID from the original payment's first
                    // detail for this order that has one, or null when none does.
                    var newRefund = new Payments
                    {
                        RecordDeleted = false,
                        RecordCreated = DateTime.UtcNow,
                        OrderId = payment.OrderId,
                        ClientId = payment.ClientId,
                        PaymentDateTime = DateTime.UtcNow,
                        CheckNumber = payment.CheckNumber,
                        Value = paymentAmount * -1,
                        ValueFromClientBalance = 0M,
                        Balance = 0M,
                        Remarks = "Payment refunded online (v3)",
                        HostName = _httpContext?.Headers["origin"],
                        Type = payment.Type,
                        RefundForID = payment.Id,
                        IW8UserName = _auth?.AccountTemplate.Email,
                        IW8UserID = _auth?.AccountTemplate.Id,
                        PaymentDetails = new List<PaymentDetails>
                        {
                            new()
                            {
                                RecordCreated = DateTime.UtcNow,
                                RecordEdited = DateTime.UtcNow,
                                RecordDeleted = false,
                                ClientID = payment.ClientId ?? 0,
                                UserID = 0,
                                OrderID = refundRequest.EntityId.Value,
                                InvoiceID = payment.PaymentDetails.Where(pd => pd.InvoiceID != null && pd.OrderID == refundRequest.EntityId).Select(pd => pd.InvoiceID).FirstOrDefault(),
                                Amount = paymentAmount * -1,
                                Type = PaymentDetailsType.Refund,
                                HostName = _httpContext?.Headers["origin"],
                                State = "Complete"
                            }
                        }
                    };
                    
                    // Handle balance addition here since we're manually instantiating the payment payload
                    if (payment.Type == PaymentTypes.ClientBalance)
                    {
                        // Attaches the untracked client so the increased Balance can be saved;
                        // Math.Abs turns the negative refund Value into the amount added back.
                        _w8Ctx.Clients.Attach(payment.Client);
                        payment.Client.Balance += Math.Abs(newRefund.Value);
                        newRefund.Info = $"Balance Deduction";
                        newRefund.Balance = payment.Client.Balance ?? 0M;
                    }
                    
                    newRefundEntries.Add(newRefund);
                    // Reduces what is left, so later payments only cover the shortfall.
                    refundAmount -= paymentAmount;
                }
            }

            // Returned rows are not added to the context or saved here.
            return newRefundEntries;
        }

        /// <summary>
        /// Refunds one payment across each distinct order it paid, capping each order at its
        /// remaining refundable amount and at what is still left of the requested total.
        /// </summary>
        private async Task<List<Payments>> CreateRefundForPaymentAsync(CreatePaymentRefundRequest refundRequest, bool? demoMode = false)
        {
            var newRefundEntries = new List<Payments>();
            
            // Locate the payment to be refunded
            var paymentToBeRefunded = await _w8Ctx.Payments.AsNoTracking()
                .Include(payment => payment.PaymentDetails)
                .Include(payment => payment.Client)
                .FirstOrDefaultAsync(payment => payment.Id == refundRequest.EntityId);

            // EntityId must name an existing payment; FirstOrDefaultAsync returns null otherwise
            // and reading Id here throws.
            var existingRefunds = await _w8Ctx.Payments.AsNoTracking()
                .Include(payment => payment.PaymentDetails)
                .Include(payment => payment.Client)
                .Where(payment => payment.RefundForID == paymentToBeRefunded.Id).ToListAsync();

            // Whole-payment refundable amount after subtracting every earlier refund of it, used
            // as the cap for the request.
            var refundableAmount =
                paymentToBeRefunded.GetRefundableAmount(existingRefunds);

            var refundAmount = 0M;

            // With no Amount, the full refundable remainder is refunded.
            if (refundRequest.Amount != null)
            {
                if (refundRequest.Amount > refundableAmount)
                    throw new InvalidInputException($"Requested refund amount of ${refundRequest.Amount} exceeds the total refundable amount of ${refundableAmount}");
                
                refundAmount = refundRequest.Amount.Value;
            }
            else
                refundAmount = refundableAmount;

            var newRefund = new Payments
            {
                RecordDeleted = false,
                RecordCreated = DateTime.UtcNow,
                OrderId = paymentToBeRefunded.OrderId,
                ClientId = paymentToBeRefunded.ClientId,
                Balance = 0M,
                ValueFromClientBalance = 0M,
                PaymentDateTime = DateTime.UtcNow,
                Value = refundAmount * -1,
                HostName = _httpContext?.Headers["origin"],
                Type = paymentToBeRefunded.Type,
                RefundForID = paymentToBeRefunded.Id,
                IW8UserName = _auth?.AccountTemplate.Email,
                IW8UserID =  _auth?.AccountTemplate.Id,
                PaymentDetails = new List<PaymentDetails>()
            };

            // Distinct order ids, so an order paid by several details of this payment gets one
            // refund detail.
            var IDsToRefund = paymentToBeRefunded.PaymentDetails
                .Where(pd => pd.OrderID != null)
                .Select(pd => pd.OrderID.Value)
                .Distinct()
                .ToList();

            foreach (var orderId in IDsToRefund)
            {
                // Each order is capped by its own refundable amount and by what remains of the
                // total.
                var orderRefundableAmount = paymentToBeRefunded.GetRefundableAmount(existingRefunds,
                    RefundPaymentEntity.Order, orderId);

                if (orderRefundableAmount > refundAmount)
                    orderRefundableAmount = refundAmount;
                
                // InvoiceID comes from the first detail of the original payment for this order.
                newRefund.PaymentDetails.Add(new PaymentDetails
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,
                    ClientID = paymentToBeRefunded.ClientId ?? 0,
                    UserID = 0,
                    OrderID = orderId,
                    InvoiceID = paymentToBeRefunded.PaymentDetails.First(pd => pd.OrderID == orderId).InvoiceID,
                    Amount = orderRefundableAmount * -1,
                    Type = PaymentDetailsType.Refund,
                    HostName = _httpContext?.Headers["origin"],
                    State = "Complete"
                });
                
                // After the loop the negative Value must equal the detail sum. Example: a request
                // of 100 against orders refundable 40 and 30 gives details totalling -70 against a
                // Value of -100, and the check throws.
                refundAmount -= orderRefundableAmount;
            }
            
            // If for some reason the aggregation of refund details exceeds what was refunded, throw an internal exception
            if (newRefund.Value != newRefund.PaymentDetails.Sum(pd => pd.Amount))
                throw new Exception("Internal validation error: Payments.Amount does not equal sum of details, aborting process");

            // Handle balance addition here since we're manually instantiating the payment payload
            if (paymentToBeRefunded.Type == PaymentTypes.ClientBalance)
            {
                // Attaches the untracked client so the balance restored by the refund can be
                // saved.
                _w8Ctx.Clients.Attach(paymentToBeRefunded.Client);
                paymentToBeRefunded.Client.Balance += Math.Abs(newRefund.Value);
                newRefund.Info = $"Balance Deduction";
                newRefund.Balance = paymentToBeRefunded.Client.Balance ?? 0M;
            }
            
            // One refund row is returned in a list to match the other refund paths; it is not
            // saved here.
            newRefundEntries.Add(newRefund);
            
            return newRefundEntries;
        }
        
        #endregion
        
        #region Process top level payment methods (spawns out different payment types)
        
        /// <summary>
        /// Pays one or more invoices. It validates amount, department and client rules, draws from
        /// a client balance if asked, spreads the amount over each invoice's orders in turn, saves,
        /// then updates order and invoice payment status and saves again.
        /// </summary>
        private async Task<Payments> CreatePaymentForInvoiceAsync(CreatePaymentRequest paymentRequest, bool? demoMode = false)
        {
            // Defaults the payment date to now in UTC when the request has none, and this value is
            // also handed to detail generation.
            paymentRequest.PaymentDateTime ??= DateTime.UtcNow;

            var department = default(Departments);
            
            // Loaded with tracking, so status and payment-type changes made to these invoices
            // after the first save are persisted by the second.
            var invoices = await _w8Ctx.Invoices
                .Include(invoice => invoice.Client)
                .Where(invoice => paymentRequest.EntityIds.Contains(invoice.Id)).ToListAsync();
            
            // The cap is the sum of InvoiceAmount across the requested invoices.
            if (paymentRequest.Amount > invoices.Sum(inv => inv.InvoiceAmount))
                throw new InvalidInputException(
                    $"Payment amount ${paymentRequest.Amount} exceeds the total balance of requested invoices of ${invoices.Sum(inv => inv.InvoiceAmount)}");
            
            // Card and TelretiaPay payments need a department; its merchant id is stored on the
            // payment and its fee rules apply to card types.
            if (IsCardPayment(paymentRequest.PaymentType) || paymentRequest.PaymentType == PaymentTypes.TelretiaPay)
            {
                department = await _w8Ctx.Departments.FindAsync(paymentRequest.DepartmentId);

                if (department == null)
                    throw new InvalidInputException($"Unable to locate department by id {paymentRequest.DepartmentId}");
            }

            // Client-balance payments are validated for everyone, including portal sessions; any
            // other type is refused for portal accounts.
            if (paymentRequest.PaymentType == PaymentTypes.ClientBalance)
                ValidateClientBalanceDeduction(paymentRequest);
            else if (_auth.IsPortalAccount)
                throw new InsufficientPermissionsException(
                    "Portal accounts are only allowed to create Credit Card and Client Balance payments");
            
            // Finds the clients behind the invoices' orders through raw SQL, doubling single
            // quotes so each invoice number stays inside its string literal, e.g. O'Neil becomes
            // 'O''Neil'.
            var clientIds = _w8Ctx.Database.ExecuteScalarCollection<int>(
                "SELECT DISTINCT ClientID FROM Orders WHERE InvoiceNumber IN ('" +
                string.Join("' , '", invoices.Select(inv => inv.InvoiceNumber?.Replace("'", "''"))) + "');",
                SqlTransaction?.GetDbTransaction());
            
            // The requested amount, excluding any card fee, is what the fee is calculated from.
            var workingPaymentAmount = paymentRequest.Amount;

            // get processing fee, if applicable
            var cardProcessingFee = 0M;
            // Only Visa, MasterCard and Amex get a fee; the department is guaranteed non-null here
            // because those types required one above.
            if (IsCardPayment(paymentRequest.PaymentType))
                cardProcessingFee = department.GetCardProcessingFee(workingPaymentAmount, _w8Ctx.NumericDbVersion);
            
            // Value includes the card fee while details only spread the requested amount. ClientId
            // is set only when the invoices map to exactly one client and stays null otherwise.
            var paymentWrapper = new Payments
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                Type = paymentRequest.PaymentType,
                PaymentDateTime = paymentRequest.PaymentDateTime.Value,
                ValueFromClientBalance = 0M,
                Balance = 0M,
                ClientId = clientIds.Count() != 1 ? null : clientIds.First(),
                Value = paymentRequest.Amount + cardProcessingFee,
                ProcessingFee = cardProcessingFee,
                Remarks = $"Payment collected online (v3) {(IsCardPayment(paymentRequest.PaymentType) ? $" - Transaction ID: {paymentRequest.TelretiaPayTransaction?.TransactionId.ToString()}" : string.Empty)}",
                HostName = _httpContext.Headers["origin"],
                TransactionID = string.Empty,
                MerchantID = department?.TelreTiaPayMerchantID,
                CheckNumber = paymentRequest.CheckNumber,
                IW8UserName = _auth?.AccountTemplate.Email,
                IW8UserID = _auth?.AccountTemplate.Id,
                PaymentDetails = new List<PaymentDetails>()
            };

            // Stays null unless the payment draws from a client balance.
            Clients paymentTypeEntityClient = null;

            // A balance payment must come from the single client that owns all the invoices'
            // orders, so the drawn funds and the paid invoices cannot belong to different clients.
            if (paymentRequest.PaymentType == PaymentTypes.ClientBalance)
            {
                // To ensure no de-synchronization between what invoice was paid with client balance
                // vs where the funds were drawn from, we enforce getting the affected orders from
                // the invoices that applied to this payment, then query the client associated to
                // the orders to ensure they are the same client
                if (clientIds.Count != 1)
                    throw new InvalidOperationException(
                        "Client balance payment is not allowed for invoices with more than one unique client association");

                if (clientIds.First() != paymentRequest.PaymentTypeEntityId)
                    throw new InvalidOperationException(
                        $"Client balance payment must be drawn from the invoices' client id {clientIds.First()}");

                // Tracked lookup, so the deducted balance is saved with the payment; existence was
                // already checked by ValidateClientBalanceDeduction.
                paymentTypeEntityClient = await _w8Ctx.Clients.FindAsync(paymentRequest.PaymentTypeEntityId);
                
                // Example: a balance of 80 refuses a payment of 100, while a payment of 50 leaves
                // 30, which is also recorded on the payment.
                if (paymentTypeEntityClient.Balance < paymentRequest.Amount)
                    throw new InvalidOperationException(
                        $"Payment amount of {paymentRequest.Amount} exceeds available client balance of {paymentTypeEntityClient.Balance}");

                paymentTypeEntityClient.Balance -= paymentRequest.Amount;
                
                paymentWrapper.ClientId = paymentTypeEntityClient.Id;
                paymentWrapper.Balance = paymentTypeEntityClient.Balance ?? 0M;
                paymentWrapper.Info = "Balance Deduction";
            }

            // Running amount still to distribute; each invoice's generated details are subtracted
            // from it.
            var paymentGrandTotal = paymentRequest.Amount;
            var priceCalcSettings = new AppSettingsManager(_w8Ctx);
            
            // Distribute the payment value to each order
            var relatedOrders = new List<Orders>();

            foreach (var invoice in invoices)
            {
                // Once the whole amount is distributed, the remaining invoices get no details and
                // their orders are not collected for status updates.
                if (paymentGrandTotal == 0)
                    break;
                
                // Orders are matched to the invoice by InvoiceNumber, not by an id.
                var orders = await _w8Ctx.Orders
                    .Include(order => order.OrderLines)
                    .Include(order => order.Project)
                    .Where(order => order.InvoiceNumber == invoice.InvoiceNumber)
                    .ToListAsync();
                
                relatedOrders.AddRange(orders);
                
                // Incase the invoice has a different price/cost settings, extract the first ones
                var firstOrder = orders.FirstOrDefault();
                // Price settings come from the first order's department; an invoice with no orders
                // makes firstOrder null and this line throws.
                var priceSettings = priceCalcSettings.GetPriceCalcSettings(firstOrder.DepartmentId, true);
                // GeneratePaymentDetailsAsync receives the remaining amount and returns the detail
                // rows for this invoice's orders.
                var paymentDetails = await invoice.GeneratePaymentDetailsAsync(paymentGrandTotal, orders, priceSettings,
                        paymentRequest.PaymentDateTime, _w8Ctx);
                
                paymentDetails.ForEach(pd => pd.HostName = _httpContext.Headers["origin"]);
                // Example: 500 requested and the first invoice's details summing to 300 leave 200
                // for the next invoice.
                paymentGrandTotal -= paymentDetails.Sum(pd => pd.Amount);
                
                paymentDetails.ForEach(paymentWrapper.PaymentDetails.Add);
            }
            
            // The first save stores the payment, its details and any balance change before
            // statuses are recomputed.
            _w8Ctx.Payments.Add(paymentWrapper);
            _w8Ctx.SaveChanges();
            
            // Each order gets status recalculated with its own department's price settings, not
            // the first order's.
            foreach (var order in relatedOrders)
                order.UpdatePaymentStatus(_w8Ctx, true, priceCalcSettings.GetPriceCalcSettings(order.DepartmentId, true));
            
            // Calculate and update Invoice payment statuses.
            foreach (var invoice in invoices)
            {
                // Records the new payment's type on the invoice if it is not there yet, then
                // refreshes the invoice status.
                var invoicePaymentTypes = invoice.GetPaymentTypes();
                
                if (!invoicePaymentTypes.Contains((PaymentTypes)paymentWrapper.Type))
                {
                    invoice.AddPaymentType((PaymentTypes)paymentWrapper.Type);
                }
                
                await invoice.UpdatePaymentStatusAsync(_w8Ctx);
            }

            // The second save persists the order and invoice status changes made after the first
            // save.
            _w8Ctx.SaveChanges();

            return paymentWrapper;
        }
        
        /// <summary>
        /// Pays a set of orders directly. It caps the amount at their total price, fills them in
        /// load order until the amount is used up, saves, updates each order's payment status and
        /// saves again.
        /// </summary>
        private async Task<Payments> CreatePaymentForOrderAsync(CreatePaymentRequest paymentRequest, bool? demoMode = false)
        {
            paymentRequest.PaymentDateTime ??= DateTime.UtcNow;
            
            var department = default(Departments);
            
            var orders = await _w8Ctx.Orders
                .Include(order => order.Project)
                .Include(order => order.OrderLines)
                .Where(order => paymentRequest.EntityIds.Contains(order.Id)).ToListAsync();

            var priceCalcSettings = new AppSettingsManager(_w8Ctx);
            // Price settings from the first order's department are used for every order; an empty
            // order list makes FirstOrDefault return null and this line throws.
            var priceSettings = priceCalcSettings.GetPriceCalcSettings(orders.FirstOrDefault().DepartmentId, true);
            
            // Cap is the orders' combined TotalPrice under those shared settings.
            var orderTotalPrice = orders.Sum(order => order.TotalPrice(priceSettings, false));

            if (paymentRequest.Amount > orderTotalPrice)
                throw new InvalidInputException(
                    $"Payment amount ${paymentRequest.Amount} exceeds the total balance of requested orders of ${orderTotalPrice}");

            if (IsCardPayment(paymentRequest.PaymentType) || paymentRequest.PaymentType == PaymentTypes.TelretiaPay)
            {
                department = await _w8Ctx.Departments.FindAsync(paymentRequest.DepartmentId);

                if (department == null)
                    throw new InvalidInputException($"Unable to locate department by id {paymentRequest.DepartmentId}");
            }

            if (paymentRequest.PaymentType == PaymentTypes.ClientBalance)
                ValidateClientBalanceDeduction(paymentRequest);
            else if (_auth.IsPortalAccount)
                throw new InsufficientPermissionsException(
                    "Portal accounts are only allowed to create Credit Card and Client Balance payments");
            
            // Distinct non-null client ids; the payment gets a ClientId only if exactly one client
            // is found.
            var clientIds = orders.Where(order => order.ClientId != null)
                .Select(order => order.ClientId.Value)
                .Distinct()
                .ToList();
            
            // Stays zero on this path, so Value equals the requested amount and no card fee is
            // charged.
            var cardProcessingFee = 0M;

            var paymentWrapper = new Payments
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                Type = paymentRequest.PaymentType,
                PaymentDateTime = paymentRequest.PaymentDateTime.Value,
                ValueFromClientBalance = 0M,
                Balance = 0M,
                ClientId = clientIds.Count() != 1 ? null : clientIds.First(),
                Value = paymentRequest.Amount + cardProcessingFee,
                ProcessingFee = cardProcessingFee,
                Remarks = $"Payment collected online (v3) {(IsCardPayment(paymentRequest.PaymentType) ? $" - Transaction ID: {paymentRequest.TelretiaPayTransaction?.TransactionId.ToString()}" : string.Empty)}",
                HostName = _httpContext.Headers["origin"],
                TransactionID = string.Empty,
                MerchantID = department?.TelreTiaPayMerchantID,
                CheckNumber = paymentRequest.CheckNumber,
                IW8UserName = _auth?.AccountTemplate.Email,
                IW8UserID = _auth?.AccountTemplate.Id,
                PaymentDetails = new List<PaymentDetails>()
            };

            Clients client = null;

            // The only checks on the drawn client here are ValidateClientBalanceDeduction above
            // and the balance test below.
            if (paymentRequest.PaymentType == PaymentTypes.ClientBalance)
            {
                client = await _w8Ctx.Clients.FindAsync(paymentRequest.PaymentTypeEntityId);

                if (client.Balance < paymentRequest.Amount)
                    throw new InvalidOperationException(
                        $"Payment amount of {paymentRequest.Amount} exceeds available client balance of {client.Balance}");

                client.Balance -= paymentRequest.Amount;
                paymentWrapper.ClientId = client.Id;
                paymentWrapper.Balance = client.Balance ?? 0M;
                paymentWrapper.Info = "Balance Deduction";
            }

            // Running amount still to distribute across orders in load order.
            var paymentGrandTotal = paymentRequest.Amount;

            // Distribute the payment value to each order
            foreach (var order in orders)
            {
                var orderTotalCost = order.TotalPrice(priceSettings, false);
                // Each order takes the lesser of what remains and its total price. Example: 150
                // over orders priced 100 and 80 gives 100 and then 50.
                var orderPaymentAmount = paymentGrandTotal < orderTotalCost ? paymentGrandTotal : orderTotalCost;

                paymentGrandTotal -= orderPaymentAmount;
                
                paymentWrapper.PaymentDetails.Add(new PaymentDetails
                {
                    RecordCreated = DateTime.UtcNow,
                    RecordEdited = DateTime.UtcNow,
                    RecordDeleted = false,
                    ClientID = paymentWrapper.ClientId ?? 0,
                    UserID = 0,
                    OrderID = order.Id,
                    InvoiceID = null,
                    Amount = orderPaymentAmount,
                    Type = PaymentDetailsType.Payment,
                    HostName = _httpContext?.Headers["origin"],
                    State = "Complete"
                });
                
                // Stops once everything is distributed, so later orders get no detail row.
                if (paymentGrandTotal == 0)
                    break;
            }
            
            // The first save stores the payment and details before order statuses are
            // recalculated.
            _w8Ctx.Payments.Add(paymentWrapper);
            _w8Ctx.SaveChanges();
            
            // Every requested order is updated, including any that received no detail because the
            // amount ran out.
            foreach (var order in orders)
                order.UpdatePaymentStatus(_w8Ctx, true, priceSettings);
            
            // Persists the status changes made to the tracked orders.
            _w8Ctx.SaveChanges();

            return paymentWrapper;
        }
        
        /// <summary>
        /// Adds funds to a client's balance with no details; the client comes from the single entry
        /// in EntityIds.
        /// </summary>
        private async Task<Payments> CreatePaymentForClientBalanceAsync(CreatePaymentRequest paymentRequest, bool? demoMode = false)
        {
            paymentRequest.PaymentDateTime ??= DateTime.UtcNow;

            // A balance top-up cannot be funded from a balance.
            if (paymentRequest.PaymentType == PaymentTypes.ClientBalance)
                throw new InvalidOperationException("Cannot make a payment towards a client balance using a client balance");


            var department = default(Departments);

            if (IsCardPayment(paymentRequest.PaymentType) || paymentRequest.PaymentType == PaymentTypes.TelretiaPay)
            {
                department = await _w8Ctx.Departments.FindAsync(paymentRequest.DepartmentId);

                if (department == null)
                    throw new InvalidInputException($"Unable to locate department by id {paymentRequest.DepartmentId}");
            }

            // Portal accounts cannot top up balances at all; this runs after the department
            // lookup, so a bad department id is reported first.
            if (_auth.IsPortalAccount)
                throw new InsufficientPermissionsException(
                    "Portal accounts are only allowed to create Credit Card and Client Balance payments");
            
            // No fee is applied on this path, and the transaction id stays empty.
            var cardProcessingFee = 0M;
            var transId = string.Empty;
            // ClientId starts as PaymentTypeEntityId but is replaced below by the client found
            // from EntityIds.
            var paymentWrapper = new Payments
            {
                RecordCreated = DateTime.UtcNow,
                RecordEdited = DateTime.UtcNow,
                RecordDeleted = false,
                Type = paymentRequest.PaymentType,
                PaymentDateTime = paymentRequest.PaymentDateTime.Value,
                ValueFromClientBalance = 0M,
                Balance = 0M,
                ClientId = paymentRequest.PaymentTypeEntityId,
                Value = paymentRequest.Amount + cardProcessingFee,
                ProcessingFee = cardProcessingFee,
                Remarks = $"Payment collected online (v3) {(IsCardPayment(paymentRequest.PaymentType) ? $" - Transaction ID: {paymentRequest.TelretiaPayTransaction?.TransactionId.ToString()}" : string.Empty)}",
                HostName = _httpContext.Headers["origin"],
                TransactionID = transId,
                MerchantID = department?.TelreTiaPayMerchantID,
                CheckNumber = paymentRequest.CheckNumber,
                IW8UserName = _auth?.AccountTemplate.Email,
                IW8UserID = _auth?.AccountTemplate.Id,
                PaymentDetails = new List<PaymentDetails>()
            };

            // Single throws unless EntityIds holds exactly one id.
            var client = await _w8Ctx.Clients.FindAsync(paymentRequest.EntityIds.Single());

            if (client == null)
                throw new EntityNotFoundException(
                    $"Unable to locate a client with the id of {paymentRequest.EntityIds.Single()}");

            // Balance is nullable; a null balance stays null after +=, and the payment then
            // records a balance of 0.
            client.Balance += paymentRequest.Amount;
            
            // The payment records the client and its new balance, and Info marks it as an addition
            // rather than a deduction.
            paymentWrapper.ClientId = client.Id;
            paymentWrapper.Balance = client.Balance ?? 0M;
            paymentWrapper.Info = "Balance Add";
            
            _w8Ctx.Payments.Add(paymentWrapper);
            // The tracked client's new balance is saved together with the payment.
            await _w8Ctx.SaveChangesAsync();

            return paymentWrapper;
        }

        /// <summary>
        /// TelretiaPay is not a card type here, so it needs a department but never gets a card fee.
        /// </summary>
        private bool IsCardPayment(in PaymentTypes paymentType) => paymentType == PaymentTypes.Visa || 
                                                                   paymentType == PaymentTypes.MasterCard ||
                                                                   paymentType == PaymentTypes.Amex;
        
        /// <summary>
        /// Runs three checks in order: a client id is given, a portal session may only use its own
        /// portal client, and the client exists.
        /// </summary>
        private void ValidateClientBalanceDeduction(CreatePaymentRequest paymentRequest)
        {
            if (paymentRequest.PaymentTypeEntityId == null)
                throw new InvalidInputException(
                    $"PaymentTypeEntityId must specify the ClientID to transact the ClientBalance payment from");

            // For portal sessions, the first user setting's CustomerPortalAccountID must equal the
            // client being charged.
            if (_auth.IsPortalAccount &&
                (_auth.AuthedAccount.Account as IW8Users).UserSettings.First().CustomerPortalAccountID != paymentRequest.PaymentTypeEntityId)
                throw new InsufficientPermissionsException(
                    $"Session does not have sufficient permissions to the requested client for Client Balance payment");
            
            // Existence check via a query, so missing clients fail before any payment row is
            // built.
            if (!_w8Ctx.Clients.Any(client => client.Id == paymentRequest.PaymentTypeEntityId))
                throw new EntityNotFoundException(
                    $"PaymentTypeEntityId (clientId) {paymentRequest.PaymentTypeEntityId} does not exist");
        }

        /// <summary>
        /// Requires a card payment type and either transaction data or a non-blank card token.
        /// </summary>
        private void ValidateTelretiaPayTransaction(CreatePaymentRequest payment)
        {
            if (!IsCardPayment(payment.PaymentType))
                throw new InvalidOperationException($"Payment type {payment.PaymentType} not supported for telretia pay capture");

            if (payment.TelretiaPayTransaction == null && string.IsNullOrWhiteSpace(payment.TelretiaPayCardToken))
                throw new InvalidInputException("TelretiaPay transaction data not provided to capture request");
        }
        
        #endregion
    }
}
