/*
 * Computes money figures for a payment: its value net of the processing fee, and how much of it
 * can still be refunded. The refundable amount sums the payment's detail lines, optionally scoped
 * to one invoice or order. It then subtracts the absolute total of the matching detail lines of
 * its refunds. The context overload loads the refunds that point back to this payment, with their
 * details, and passes them to the list overload.
 */
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Enums;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class PaymentExtensions
    {
        public static decimal GetNetAmount(this Payments self)
        {
            // Example: Value 100.00 with ProcessingFee 2.50 gives 97.50.
            return self.Value - self.ProcessingFee;
        }

        public static decimal GetRefundableAmount(this Payments self, List<Payments> refunds, RefundPaymentEntity? entity = null, int? entityId = null)
        {
            // This payment's detail lines must already be loaded, because the context overload
            // includes details only for the refunds.
            if (self.PaymentDetails == null)
            {
                throw new InvalidOperationException("PaymentDetails must be included in Payment to use function GetRefundableAmount()");
            }

            var amt = 0.0M;

            // If only one of entity and entityId is given, the whole payment is summed.
            if (entity != null && entityId != null)
            {
                switch (entity)
                {
                    case RefundPaymentEntity.Invoice:
                        amt = self.PaymentDetails.Where(pd => pd.InvoiceID == entityId).Sum(pd => pd.Amount);
                        break;
                    case RefundPaymentEntity.Order:
                        amt = self.PaymentDetails.Where(pd => pd.OrderID == entityId).Sum(pd => pd.Amount);
                        break;
                    case RefundPaymentEntity.Payment:
                        amt = self.PaymentDetails.Sum(pd => pd.Amount);
                        break;
                }
            }
            else
            {
                amt = self.PaymentDetails.Sum(pd => pd.Amount);
            }


            if (refunds.Count > 0)
            {
                var refundAmt = 0.0M;

                foreach (var refund in refunds)
                {
                    // Scoping matches the paid side: it needs both entity and entityId, otherwise
                    // every refund detail line counts.
                    if (entity != null && entityId != null)
                    {
                        switch (entity)
                        {
                            case RefundPaymentEntity.Invoice:
                                refundAmt += refund.PaymentDetails.Where(pd => pd.InvoiceID == entityId).Sum(pd => pd.Amount);
                                break;
                            case RefundPaymentEntity.Order:
                                refundAmt += refund.PaymentDetails.Where(pd => pd.OrderID == entityId).Sum(pd => pd.Amount);
                                break;
                            case RefundPaymentEntity.Payment:
                                refundAmt += refund.PaymentDetails.Sum(pd => pd.Amount);
                                break;
                        }
                    }
                    else
                    {
                        refundAmt += refund.PaymentDetails.Sum(pd => pd.Amount);
                    }
                }

                // Abs is taken of the total, so refunds reduce the amount whether their lines are
                // stored as negative or positive. Example: paid lines of 60 and 40 and refund
                // lines totalling -30 give 70.
                amt -= Math.Abs(refundAmt);
            }

            return amt;
        }

        public static decimal GetRefundableAmount(this Payments self, WeighingSystemContext w8Ctx, RefundPaymentEntity? entity = null, int? entityId = null)
        {
            // Refunds are the payments whose RefundForID is this payment's Id, and Include loads
            // the detail lines that the list overload reads.
            var refundQuery = w8Ctx.Payments
                .Include(payment => payment.PaymentDetails)
                .Where(payment => payment.RefundForID == self.Id);

            return self.GetRefundableAmount(refundQuery.ToList(), entity, entityId);
        }
    }
}
