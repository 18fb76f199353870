/*
 * Adds invoice deletion to the v2 invoices controller, together with helpers for reference
 * numbers, surtax allocation, a client notification email and a database-version gate.
 * DeleteInvoice runs the version gate in TargetDBSupported first. It then loads the invoice and
 * checks object permission. It soft-deletes the invoice, and also its payments when this invoice's
 * details account for them fully. Finally it clears the invoice number on its orders and saves.
 * RecalculateSurtaxOnInvoice spreads a surtax across an invoice's orders by setting each order's
 * Surtax in place and leaves saving to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response.General;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.Pricing;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Authorization;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// Provide specific legacy v2 invoice actions not supported by legacy features
    /// </summary>
    public partial class InvoicesController : ControllerBase
    {
        #region Private Methods
        /// <summary>
        /// Prefers the number right after lastUsed when no invoice has it yet. Otherwise it falls
        /// back to one past the highest RefNo in the table, or 1 for an empty table. With lastUsed
        /// 41 and 42 free it returns 42; if 42 is taken and the highest RefNo is 57 it returns 58,
        /// skipping any gaps below.
        /// </summary>
        private int GetNextRefNumber(WeighingSystemContext w8Ctx, int? lastUsed)
        {
            if (lastUsed != null)
            {
                int next = lastUsed.Value + 1;

                if (!w8Ctx.Invoices.Any(invoice => invoice.RefNo == next))
                    return next;
            }

            if (w8Ctx.Invoices.Any())
                return w8Ctx.Invoices.Max(invoice => invoice.RefNo).Value + 1;

            return 1;
        }

        /// <summary>
        /// totalVat is the VAT-bearing base: the net price of lines not flagged deleted that have a
        /// positive Vatpercent or Vat2percent. With document-level rounding, one invoice-wide
        /// surtax is rounded and then handed out order by order, each order capped at what remains.
        /// Otherwise each order's surtax comes from the running base of the orders before it.
        /// </summary>
        private void RecalculateSurtaxOnInvoice(IEnumerable<Orders> orders, bool useDocumentLevelRounding, SurtaxType surtaxType, decimal surtaxThreshold, decimal surtaxRate)
        {
            // Sorting by Id and materialising the list makes every loop below walk the orders in
            // the same order, so the threshold is crossed at a stable point.
            if (orders.Count() > 1)
                orders = orders.OrderBy(order => order.Id).ToList();

            decimal totalVat = 0;

            foreach (var order in orders)
            {
                foreach (var line in order.OrderLines)
                {
                    if (line.RecordDeleted == true || !(line.Vatpercent > 0 || line.Vat2percent > 0))
                        continue;

                    totalVat += line.TotalNetPrice(true);
                }
            }

            decimal remainingThreshold = 0;
            decimal evalCounter = 0;
            decimal subTotalVat = 0
                    , workingSTax = 0;

            if (useDocumentLevelRounding)
            {
                switch (surtaxType)
                {
                    case SurtaxType.TaxOnOrder:
                        // remainingThreshold holds the invoice-wide surtax still to hand out; here
                        // it is the rate on the base above the threshold, rounded once. Example:
                        // threshold 1000, rate 5, orders of 600 and 700 give 300 × 5% = 15.00.
                        remainingThreshold = totalVat < surtaxThreshold
                            ? 0.00M
                            : Math.Round((totalVat - surtaxThreshold) * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero);

                        foreach (Orders order in orders)
                        {
                            subTotalVat = order.OrderLines.TotalNetPrice();

                            // evalCounter is the subtotal of earlier orders. Once it has reached
                            // the threshold the whole order is taxed; if this order crosses the
                            // threshold, only the part above is taxed. In the example the 600
                            // order gets 0 and the 700 order gets (1300 − 1000) × 5% = 15.00.
                            if ((evalCounter - surtaxThreshold) >= 0)
                                workingSTax = Math.Round(subTotalVat * (surtaxRate / 100), 2, MidpointRounding.AwayFromZero);
                            else if ((subTotalVat + evalCounter) - surtaxThreshold > 0)
                                workingSTax = Math.Round(((subTotalVat + evalCounter) - surtaxThreshold) * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero);
                            else
                                workingSTax = 0;

                            // Keeps the computed share while it stays below what is left, else
                            // takes the remainder, so each order is capped at the amount still
                            // unallocated.
                            if (remainingThreshold - workingSTax > 0)
                                order.Surtax = workingSTax;
                            else
                                order.Surtax = remainingThreshold;

                            remainingThreshold -= order.Surtax.Value;
                            evalCounter += subTotalVat;
                        }

                        break;
                    case SurtaxType.TaxOnInvoice:

                        // Here the cap is the rate on the base up to the threshold. Example:
                        // threshold 1000, rate 5, orders 600 and 700 cap at 50.00. The first order
                        // takes 30.00; the second computes 35.00, which exceeds the 20.00 left, so
                        // it gets 20.00.
                        remainingThreshold = totalVat < surtaxThreshold
                            ? Math.Round(totalVat * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero)
                            : Math.Round(surtaxThreshold * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero);

                        foreach (Orders order in orders)
                        {
                            subTotalVat = order.OrderLines.TotalNetPrice();
                            workingSTax = Math.Round(subTotalVat * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero);

                            if (remainingThreshold - workingSTax > 0)
                                order.Surtax = workingSTax;
                            else
                                order.Surtax = remainingThreshold;

                            remainingThreshold -= order.Surtax.Value;
                        }

                        break;
                }
            }
            else
            {
                // Here totalVat is the VAT base of the orders before this one, built up below.
                totalVat = 0;
                foreach (Orders order in orders)
                {
                    // In this branch each order's subtotal is rebuilt with the same line filter as
                    // the first loop, while the document-level branch uses
                    // order.OrderLines.TotalNetPrice() directly.
                    subTotalVat = 0;

                    foreach (OrderLines orderLine in order.OrderLines)
                    {
                        if (orderLine.RecordDeleted == true || !(orderLine.Vatpercent > 0 || orderLine.Vat2percent > 0))
                            continue;

                        subTotalVat += orderLine.TotalNetPrice(true);
                    }

                    switch (surtaxType)
                    {
                        // With the same 600 and 700 orders, the first stays at 0 and the second is
                        // taxed on 600 + 700 − 1000 = 300, giving 15.00.
                        case SurtaxType.TaxOnOrder:
                            // Is subTotalVat from this order already past, or reach the threshold?
                            if (totalVat > surtaxThreshold)
                                order.Surtax = Math.Round((subTotalVat * surtaxRate) / 100.0M, 2, MidpointRounding.AwayFromZero);
                            // Will subtotalVat from the order push us past the surtax threshold
                            else if (totalVat + subTotalVat > surtaxThreshold)
                                order.Surtax = Math.Round(((subTotalVat + totalVat - surtaxThreshold) * (surtaxRate / 100.0M)), 2, MidpointRounding.AwayFromZero);
                            else
                                order.Surtax = 0;

                            break;
                        case SurtaxType.TaxOnInvoice:
                            // surtaxThreshold − totalVat is the room left under the threshold: an
                            // order that fits is taxed in full, and one that overflows is taxed
                            // only on the room. Example: 600 then 700 against 1000 at 5% give
                            // 30.00 and 400 × 5% = 20.00.
                            if ((surtaxThreshold - totalVat) >= subTotalVat)
                                order.Surtax = Math.Round(subTotalVat * surtaxRate / 100.0M, 2, MidpointRounding.AwayFromZero);
                            else if (surtaxThreshold - totalVat > 0)
                                order.Surtax = Math.Round((surtaxThreshold - totalVat) * (surtaxRate / 100.0M), 2, MidpointRounding.AwayFromZero);
                            else
                                order.Surtax = 0;

                            // evalCounter sums the surtax charged so far in this mode. If the
                            // rounded per-order amounts overshoot the cap of threshold × rate, the
                            // overshoot is taken off the current order.
                            evalCounter += order.Surtax.Value;

                            // We have surpassed the surtaxThreshold
                            if (evalCounter > surtaxThreshold * (surtaxRate / 100.0M))
                            {
                                decimal difference = Math.Abs(evalCounter - (surtaxThreshold * (surtaxRate / 100.0M)));
                                order.Surtax -= difference;

                                // The running total keeps what was actually charged, so later orders are held to the cap too
                                evalCounter -= difference;
                            }

                            break;
                    }

                    // Added only after the switch, so each order is judged against the orders
                    // before it and not itself.
                    totalVat += subTotalVat;
                    subTotalVat = 0;
                }
            }


        }

        /// <summary>
        /// Builds, but does not send, an HTML message to the external order's client, with the
        /// order number in the subject and a link to the order's page built from exOrder.Id.
        /// </summary>
        private EmailMessage BuildNotificationEmail(ExternalOrders exOrder)
        {
            return new EmailMessage
            {
                SendTo = new List<EmailAddress>() { new EmailAddress(exOrder.ClientEmail, exOrder.ClientName) },
                Subject = $"Quote Request #{exOrder.OrderNo}",
                Body = "<html><body>"
                        + $"Hi {exOrder.ClientName}, " 
                        + $"<br><p>An invoice for your order number {exOrder.OrderNo} has been created</p>"
                        + $"<p>You can view the invoice in the Orders tab located " 
                            + $"<a href='https://portal.example/#/home/quotes/{exOrder.Id}'>here</a>, or by logging into "
                            + $"https://portal.example and navigating to 'Quotes/Pre-Order'</p>"
                        +"</body></html>",
                IsHTML = true
            };
        }

        /// <summary>
        /// Compares the location's numeric database version with _lastSupportedVersion. Above it,
        /// the result is unsupported with state UpgradedDatabase and ActionData pointing callers to
        /// the v3 invoices endpoint; otherwise it is supported with state Ok. The readable
        /// DbVersion is copied into LocationVersion in both cases.
        /// </summary>
        private SupportCheckView TargetDBSupported(in WeighingSystemContext w8Ctx)
        {
            SupportCheckView ret = new SupportCheckView
            {
                ModuleName = "v2 Invoices",
                RequiredVersion = "6.22.08 or earlier",
                LocationVersion = w8Ctx.DbVersion,
                ActionData = null
            };

            if (w8Ctx.NumericDbVersion > _lastSupportedVersion)
            {
                ret.IsSupported = false;
                ret.ModuleState = APIModels.Response.General.ModuleState.UpgradedDatabase;
                ret.Message = "Target Weighing System version exceeds the maximum supported version for this feature";
                ret.ActionData = new ActionEndpointView
                {
                    Endpoint = "https://api.example/api/telretia/v3/:locationId/Invoices",
                };
            }
            else
            {
                ret.IsSupported = true;
                ret.ModuleState = APIModels.Response.General.ModuleState.Ok;
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Remove an invoice from the system
        /// </summary>
        /// <param name="yardId">Unique ID for the location in which this resource is to be located</param>
        /// <returns>Status code</returns>
        [HttpDelete("DeleteInvoice/{id}")]
        public async Task<IActionResult> DeleteInvoice([FromRoute] int id, [FromRoute] int yardId)
        {
            // Authorize
            AuthResult authResult = _authSvc.Authorize(Request, yardId, true);

            using WeighingSystemContext w8Ctx = ContextBuilder.CreateW8Context(yardId);

            // Runs before any invoice lookup, so an upgraded database answers 409 with the support
            // view whatever the id.
            SupportCheckView targetSupport = TargetDBSupported(w8Ctx);

            if (!targetSupport.IsSupported)
                return Conflict(targetSupport);

            var invoice = await w8Ctx.Invoices.FirstOrDefaultAsync(invoice => invoice.Id == id);

            if (invoice == null)
                throw new EntityNotFoundException($"Unable to locate invoice by id {id}");

            // Permission is checked against the loaded invoice, so a missing invoice reports not
            // found before any permission failure.
            if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.DeleteSql, yardId))
                throw new InsufficientPermissionsException();

            // Include loads each detail's Payment; in this tracked query, details of the same
            // payment share one Payment instance, which lets the grouping below gather them under
            // one key.
            List<PaymentDetails> pDetails = await w8Ctx.PaymentDetails
                                                        .Include(paymentDetails => paymentDetails.Payment)
                                                        .AsSplitQuery()
                                                        .Where(paymentDetails => paymentDetails.InvoiceID == invoice.Id)
                                                        .ToListAsync();

            
            if (pDetails.Count > 0)
            {
                // All loaded details belong to this invoice, which may have been paid by several
                // payments: the details are grouped by the payment they belong to.
                var payments = pDetails.GroupBy(paymentDetail => paymentDetail.Payment).ToList();

                // A payment is removed only when this invoice's details of it add up to the whole
                // payment, net of processing fee. Any shortfall means the same payment also covers
                // other invoices, so the request is refused and nothing is changed.
                if (payments.Any(payment => payment.Sum(paymentDetail => paymentDetail.Amount) != payment.Key.Value - payment.Key.ProcessingFee))
                {
                    // Example: a payment of 500 with a fee of 10 needs this invoice's details to
                    // total 490. If they total 300, the rest pays other invoices and 409 is
                    // returned.
                    return Conflict(new ErrorResultView("Operation Not Supported", "Unable to complete request as this invoice is paid using batch payment with other invoices", null));
                }

                //Remove the payments, since this invoice's details are all of them
                payments.ForEach(payment => payment.Key.RecordDeleted = true);

                // Payments, details and, below, the invoice are only flagged in the change tracker
                // here; they reach the database at SaveChangesAsync.
                pDetails.ForEach(pd =>  pd.RecordDeleted = true);
            }

            invoice.RecordDeleted = true;


            // Disassociate invoice orders
            await w8Ctx.Database.ExecuteSqlInterpolatedAsync($"UPDATE [Orders] SET InvoiceNumber = NULL WHERE InvoiceNumber = {invoice.InvoiceNumber}");


            // The Orders update above was already executed by ExecuteSqlInterpolatedAsync, which
            // sends InvoiceNumber as a parameter; this call writes the RecordDeleted flags.
            await w8Ctx.SaveChangesAsync();

            return NoContent();
        }
    }
}
