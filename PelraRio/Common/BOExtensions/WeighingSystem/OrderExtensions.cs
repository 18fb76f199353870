using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Extensions;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    /// <summary>
    /// Class for holding extensions to the Orders business logic object
    /// </summary>
    public static class OrderExtensions
    {

        /// <summary>
        /// Method to check if any line items are transport type.
        /// Nb. The Orders.OrderLines property must have been populated in our context 
        /// otherwise we will throw an exception.
        /// </summary>
        /// <param name="self">Orders object we're calling this method with</param>
        /// <returns></returns>
        public static bool HasTransportLine(this Orders self)
        {
            // OrderLines is null when the order was loaded without including its lines, so an
            // empty collection and a missing one are told apart here rather than treated as no
            // transport line.
            if (self.OrderLines == null)
            {
                throw new NullReferenceException("HasTransportLine() => OrderLines not included with Order object");
            }

            return self.OrderLines.Any(ol => ol.ProductCategory == 1);
        }

        /// <summary>
        /// Extension method to Orders to allow getting the total order price - required for webgate
        /// </summary>
        /// <param name="self"></param>
        /// <param name="priceSettings"></param>
        /// <param name="recalculate">determines if priority should be given to recalculating price even if minimum charge is not zero</param>
        /// <returns></returns>
        public static decimal TotalPrice(this Orders self, PriceCalculationSettings priceSettings, bool recalculate = false)
        {
            decimal total = default(decimal);

            // A stored minimum charge above zero wins over the computed total unless the caller
            // forces a recalculation; a zero or null minimum always falls through to the full
            // calculation.
            if (!recalculate && self.MinimumCharge > 0)
            {
                return self.MinimumCharge.Value;
            }

            // Checked only after the minimum-charge shortcut, so an order with a stored minimum
            // can be priced without its lines loaded.
            if (self.OrderLines == null)
            {
                throw new NullReferenceException("TotalOrder() => OrderLines not included with Order object");
            }

            //here we need to account for any transport line items
            
            total += self.OrderLines.TotalPrice(priceSettings.UseDocumentLevelRounding);

            //Make sure we add the surtax to our total too
            if (self.Surtax.HasValue)
            {
                // Surtax is rounded to 2 places half away from zero when either document-level
                // flag is set, e.g. 1.005 becomes 1.01; otherwise it is added unrounded.
                if (priceSettings.UseDocumentLevelRounding)
                {
                    total += Math.Round(self.Surtax.Value, 2, MidpointRounding.AwayFromZero);
                }
                else if (priceSettings.UseDocumentLevelSurtaxRounding)
                {
                    total += Math.Round(self.Surtax.Value, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    total += self.Surtax.Value;
                }

            }

            //Make sure we add the zone total price to our total too (if no transport line exists)
            total += self.TransportAmountFromZone(!priceSettings.UseDocumentLevelRounding);

            // The ticket minimum is applied last, after lines, surtax and zone transport are
            // summed, so it compares against the complete total.
            if (priceSettings.MinimumTicketCharge > 0)
            {
                total = UseMinOrderCharge(self, total, priceSettings.MinimumTicketCharge, priceSettings.ExcludeFromMinimumTicketCharge);
            }

            return total;
        }

        /// <summary>
        /// Extension method get the order line total
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static decimal TotalNetPrice(this Orders self)
        {
            if (self.OrderLines == null)
            {
                throw new NullReferenceException("TotalOrder() => OrderLines not included with Order object");
            }

            return self.OrderLines.TotalNetPrice() + self.TransportNetPriceFromZone();
        }

        /// <summary>
        /// Exention method to allos checking transport total value
        /// </summary>
        /// <param name="self"></param>
        /// <param name="rounded"></param>
        /// <returns></returns>
        public static decimal TransportAmountFromZone(this Orders self, bool rounded)
        {
            if (rounded)
            {
                return Math.Round(self.TransportAmountFromZone(), 2, MidpointRounding.AwayFromZero);
            }

            return self.TransportAmountFromZone();
        }
        /// <summary>
        /// Method to return the transport amount taken from a given zone:
        /// </summary>
        /// <param name="self">Orders object we're calling this method with</param>
        /// <returns></returns>
        public static decimal TransportAmountFromZone(this Orders self)
        {
            var result = decimal.Zero;

            // Zone transport is charged only when the order has a zone and no transport-category
            // line, so transport is never counted twice; this call throws when OrderLines is not
            // loaded.
            if ((self.ZoneId ?? 0) != 0 && !self.HasTransportLine())
            {
                // When transport is not included, the charge is unit price times Km1 plus VAT;
                // when it is included, the unit price alone is the charge.
                if (self.IncludeTransport != true)
                {
                    try
                    {
                        // Example: unit price 2.50, Km1 10, VAT 20 gives 2.50 * 10 * 1.20 = 30.00.
                        // Any failure, such as Project not being loaded, yields zero instead of
                        // throwing.
                        result = (self.ZoneUnitPrice ?? decimal.Zero) * self.Project.Km1.ToDecimal(decimal.Zero) * (1 + (self.ZoneVATPercent ?? decimal.Zero) / 100.0m);
                    }
                    catch
                    {
                        result = 0;
                    }
                }
                else
                {
                    result = self.ZoneUnitPrice ?? decimal.Zero;
                }
            }

            return result;
        }

        /// <summary>
        /// Method to return the transport amount taken from a given zone:
        /// </summary>
        /// <param name="self">Orders object we're calling this method with</param>
        /// <returns></returns>
        public static decimal TransportNetPriceFromZone(this Orders self)
        {
            var result = decimal.Zero;

            if ((self.ZoneId ?? 0) != 0 && !self.HasTransportLine())
            {
                if (self.IncludeTransport != true)
                {
                    try
                    {
                        // Same as the gross zone charge but without VAT: unit price 2.50 and Km1
                        // 10 give 25.00.
                        result = (self.ZoneUnitPrice ?? decimal.Zero) * self.Project.Km1.ToDecimal(decimal.Zero);
                    }
                    catch
                    {
                        result = 0;
                    }
                }
                else
                {
                    result = self.ZoneUnitPrice ?? decimal.Zero;
                }
            }

            return result;
        }

        /// <summary>
        /// Extension method to Orders object. Allows updating of the order payment status, if details are available in our current context then pass WeighingSystemContext context and update the order payment status
        /// </summary>
        /// <param name="self"></param>
        /// <param name="w8Ctx"></param>
        /// <param name="setPaymentTypeAndAmounts">if set to true this will update the relevant payment type and amount from the order payment details</param>
        public static void UpdatePaymentStatus(this Orders self, WeighingSystemContext w8Ctx, bool setPaymentTypeAndAmounts = false, PriceCalculationSettings? priceCalcSettings = null)
        {
            // Soft-deleted payment details are excluded, so every sum below covers only live
            // payments.
            var paymentDetails = w8Ctx.PaymentDetails.Include(detail => detail.Payment).Where(detail => detail.RecordDeleted != true && detail.OrderID == self.Id).ToList();

            if (priceCalcSettings == null)
            {
                var appSettingsManager = new AppSettingsManager(w8Ctx);
                priceCalcSettings = appSettingsManager.GetPriceCalcSettings(self.DepartmentId);
            }

            //Determine the payment type from payment details - this method will update the relevant 
            //payment type and amount in the passed order object
            if (setPaymentTypeAndAmounts)
            {
                // Each payment type's amount is replaced by the sum of its details; a type with no
                // details keeps whatever amount the order already held.
                foreach (var groupedDetail in paymentDetails.GroupBy(p => p.Payment.Type == PaymentTypes.ManualCard ? PaymentTypes.CreditCard : p.Payment.Type))
                {
                    switch (groupedDetail.Key)
                    {
                        // Credit and manual card payments are grouped together and share one
                        // card amount.
                        case PaymentTypes.CreditCard:
                        case PaymentTypes.ManualCard:
                            self.PaymentCard = true;
                            self.AmountPaidCard = groupedDetail.Sum(paymentDetails => paymentDetails.Amount);
                            break;

                        case PaymentTypes.DirectDebit:
                            self.PaymentACH = true;
                            self.AmountPaidACH = groupedDetail.Sum(paymentDetails => paymentDetails.Amount);
                            break;

                        case PaymentTypes.Cash:
                            self.Payment = true;
                            self.AmountPaidCash = groupedDetail.Sum(paymentDetails => paymentDetails.Amount);
                            break;

                        case PaymentTypes.ClientBalance:
                            self.PaymentClientBalance = true;
                            self.AmountPaidClientBalance = groupedDetail.Sum(paymentDetails => paymentDetails.Amount);
                            break;

                        case PaymentTypes.Check:
                            self.PaymentCheck = true;
                            self.AmountPaidCheck = groupedDetail.Sum(paymentDetails => paymentDetails.Amount);
                            break;
                    }
                }

                //Mark the generic payment field based on the fact that an amount paid on each type is greater than zero 
                self.PaymentCard = self.AmountPaidCard > 0;
                self.Payment = self.AmountPaidCash > 0;
                self.PaymentCheck = self.AmountPaidCheck > 0;
                self.PaymentClientBalance = self.AmountPaidClientBalance > 0;
            }

            // An exported order with no payment details is treated as paid out without looking at
            // amounts.
            if (paymentDetails.Count == 0 && self.ExportedId > 0)
            {
                self.PaidStatus = OrderPaymentStatus.PaidOut;
                return;
            }


            //1: Determine if it's unpaid and not finished - so no payment details provided
            if (paymentDetails.Sum(p => p.Amount) == decimal.Zero)
            {
                // No payment flags set means nothing is expected to be paid, so the order is
                // finished immediately; FinishedDateTime is kept if already set.
                if (self.GetPaymentTypes().Count == 0)
                {
                    self.Status = (int)OrderStatuses.FINISHED;
                    self.FinishedDateTime ??= DateTime.UtcNow;

                    if (self.ExportedId > 0)
                    {
                        self.PaidStatus = OrderPaymentStatus.PaidOut;
                        return;
                    }

                    self.PaidStatus = OrderPaymentStatus.UNPAID;
                    return;
                }

                //here make sure status == finished
                if (self.Status == (int)OrderStatuses.FINISHED && self.InvoiceNumber.ToInt(0) == 0)
                {
                    self.Status = 10;
                }

                self.PaidStatus = OrderPaymentStatus.UNPAID;

                return;
            }


            //2: Determine if it has been partially paid so total payments is greater than zero and less than order total
            var orderTotal = self.TotalPrice(priceCalcSettings);
            if (paymentDetails.Sum(p => p.Amount) < orderTotal)
            {
                if (self.Status == (int)OrderStatuses.FINISHED && self.InvoiceNumber.ToInt(0) == 0)
                {
                    self.Status = 10;
                }

                // Any manual card payment among the distinct payments marks the order as partly
                // paid by card.
                if (paymentDetails.Select(p => p.Payment).Distinct().ToList().Any(payment => payment.Type == PaymentTypes.ManualCard))
                {
                    self.PaidStatus = OrderPaymentStatus.PARTIALLY_PAID_BY_CARD;
                }
                else
                {
                    self.PaidStatus = OrderPaymentStatus.PARTIALLY_PAID;
                }

                return;
            }


            //3: Determine if it's fully paid so total of payments is greater than zero and equal to order total
            if (paymentDetails.Sum(p => p.Amount) == orderTotal)
            {
                self.Status = (int)OrderStatuses.FINISHED;
                self.FinishedDateTime ??= DateTime.UtcNow;


                if (paymentDetails.Select(p => p.Payment).Distinct().ToList().Any(payment => payment.Type == PaymentTypes.ManualCard))
                {
                    self.PaidStatus = OrderPaymentStatus.FULLY_PAID_BY_CARD;
                }
                else
                {
                    self.PaidStatus = OrderPaymentStatus.PaidOut;
                }

                return;
            }
        }

        /// <summary>
        /// Method to get list of payment types applicable to our order - e.g if payment flag set:
        /// </summary>
        /// <param name="self">object calling method</param>
        /// <returns></returns>
        public static List<PaymentTypes> GetPaymentTypes(this Orders self)
        {
            var result = new List<PaymentTypes>();

            // Only these four flags are read; ACH is never added, so an ACH-only order reports no
            // payment types.
            if (self.Payment == true)
            {
                result.Add(PaymentTypes.Cash);
            }

            if (self.PaymentCheck == true)
            {
                result.Add(PaymentTypes.Check);
            }

            if (self.PaymentCard == true)
            {
                result.Add(PaymentTypes.CreditCard);
            }

            if (self.PaymentClientBalance == true)
            {
                result.Add(PaymentTypes.ClientBalance);
            }

            return result;
        }

        /// <summary>
        /// Private method to check if minimum charge for order should be used
        /// </summary>
        /// <param name="order"></param>
        /// <param name="orderTotal"></param>
        /// <param name="orderMinimum"></param>
        /// <param name="excludeZeroFromMinimum"></param>
        /// <returns></returns>
        private static decimal UseMinOrderCharge(Orders order, decimal orderTotal, decimal orderMinimum, bool excludeZeroFromMinimum)
        {
            if (orderMinimum > 0)
            {
                // With the exclusion flag on, a zero total stays zero instead of being raised to
                // the minimum.
                if (excludeZeroFromMinimum && orderTotal == 0)
                {
                    return orderTotal;
                }

                decimal finalTotal = 0;

                int[] priceStructure;

                if (string.IsNullOrEmpty(order.PriceStructure))
                {
                    if (orderMinimum > orderTotal)
                    {
                        finalTotal = orderMinimum;
                    }
                }
                else
                {
                    try
                    {
                        // PriceStructure is a comma-separated list of integers checked in order; a
                        // value that fails to parse sends control to the catch, which applies the
                        // plain minimum.
                        priceStructure = order.PriceStructure
                            .Split(",")
                            .ToList()
                            .Select(strVal => int.Parse(strVal))
                            .ToArray();

                        for (int i = 0; i < priceStructure.Length; i++)
                        {
                            int priceCalcType = priceStructure[i];

                            // Type 3 applies the minimum, while the first other listed type
                            // matching a line's pricing method returns the unadjusted total; e.g.
                            // with "3,1", total 40 and minimum 50, the result is 50 unless an
                            // earlier listed type matched.
                            if (priceCalcType == 3)
                            {
                                if (orderMinimum > orderTotal)
                                {
                                    finalTotal = orderMinimum;
                                }
                            }
                            else if (order.OrderLines.Any(ol => ol.PricingMethod == priceCalcType))
                            {
                                // Returns straight away, even when an earlier type 3 entry already
                                // set finalTotal.
                                return orderTotal;
                            }
                        }
                    }
                    catch
                    {
                        if (orderMinimum > orderTotal)
                        {
                            finalTotal = orderMinimum;
                        }
                    }
                }


                // finalTotal stays zero when the minimum did not apply, so the original total is
                // returned unrounded.
                if (finalTotal > 0)
                {
                    return Math.Round(finalTotal, 2, MidpointRounding.AwayFromZero);
                }
            }

            return orderTotal;
        }

        /// <summary>
        /// Method to allow getting the correct order date
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static DateTime GetOrderDate(this Orders self)
        {
            if (self == null)
            {
                throw new ArgumentNullException("GetOrderDate() -> order cannot be null");
            }

            // Precedence is delivery date, then finished time, then the later of the two scale
            // times; MinValue counts as unset.
            if (self.DeliveryDate.HasValue && self.DeliveryDate.Value != DateTime.MinValue )
            {
                return self.DeliveryDate.Value;
            }

            if (self.FinishedDateTime.HasValue && self.FinishedDateTime.Value != DateTime.MinValue)
            {
                return self.FinishedDateTime.Value;
            }

            // S1DateTime is used when there is no second weighing or when it is the later of the
            // two.
            if (!self.S2DateTime.HasValue || self.S1DateTime > self.S2DateTime)
            {
                return self.S1DateTime;
            }

            return self.S2DateTime.Value;
        }

        /// <summary>
        /// Method to set the vehicle id based on registration number:
        /// </summary>
        /// <param name="self"></param>
        /// <param name="regNo"></param>
        /// <param name="w8Ctx"></param>
        public static void SetVehicleFromRegNo(this Orders self, string regNo, WeighingSystemContext w8Ctx)
        {
            // The match ignores case; when several vehicles match, the first returned wins, and
            // with no match VehicleId is left unchanged.
            var matchingVehicleId = w8Ctx.Vehicles.FirstOrDefault(vehicle => vehicle.RegNo.ToUpper() == regNo.ToUpper())?.Id;

            if (matchingVehicleId.HasValue)
            {
                self.VehicleId = matchingVehicleId;
            }
        }
    }
}
