using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PelraRio.APIModels.Request.v3;
using PelraRio.APIModels.Response.General;
using PelraRio.Classes.Helpers;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums;
using PelraRio.Common.Enums.Pricing;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;

namespace PelraRio.Controllers.Telretia.v3;

public partial class InvoicesController : ControllerBase
{
    /// <summary>
    /// Builds an unsaved invoice for one group of orders. It always starts as Unpaid, and its
    /// amount is the total of the group's orders under the given price settings.
    /// </summary>
    private Invoices CreateInvoice<TKey>(CreateInvoiceRequest request, IGrouping<TKey, Orders> orders, long invoiceNumber,
        int refNo, object groupedObject, PriceCalculationSettings priceSettings)
    {
        var newInvoice = new Invoices
        {
            RecordCreated = DateTime.UtcNow,
            RecordEdited = DateTime.UtcNow,
            RecordDeleted = false,
            RefNo = refNo,

            Status = "Unpaid",
            ClientName = null,
            ClientId = null,
            ProjectId = null,
            ProjectName = null,
            ProjectPO = null,
            InvoiceNumber = $"{invoiceNumber}",
            Type = request.Type,

            InvoiceAmount = orders.ToList().TotalInvoice(priceSettings),
            InvoiceDate = request.InvoiceDate,
            ToDate = request.ToDate,
            FromDate = request.FromDate,
            DueDate = request.DueDate,
            CompletedDate = null,
            Remarks = request.Remarks
        };

        // Set Payment Type
        newInvoice.SetPaymentType(new PaymentTypes[1]);

        // Set client Info for invoice
        if (orders.Any(order => order.ClientId.HasValue))
        {
            // Use the client info from the first order with client info
            // This assumes if one order has client info, they will all have client info that is the same                 
            if (orders.Select(order => order.ClientId).Distinct().Count() == 1)
            {
                var clientInfo = orders.Where(order => order.ClientId.HasValue).Select(order =>
                    new
                    {
                        order.ClientId,
                        order.ClientName
                    }).First();
                newInvoice.ClientId = clientInfo.ClientId;
                newInvoice.ClientName = clientInfo.ClientName;
            }
        }

        // Set project info for invoice
        if (orders.Any(order => order.ProjectId.HasValue))
        {
            // Use the project info from the first order with project info
            // This assumes if one order has project info, they will all have project info that is the same                 
            if (orders.Select(order => order.ProjectId).Distinct().Count() == 1)
            {
                var projectInfo = orders.Where(order => order.ProjectId.HasValue).Select(order =>
                    new
                    {
                        order.ProjectId,
                        order.ProjectName
                    }).First();
                newInvoice.ProjectId = projectInfo.ProjectId;
                newInvoice.ProjectName = projectInfo.ProjectName;
            }
        }

        // Set the individual Invoice's data                
        if (request.Type == InvoiceTypes.CLIENT)
        {
            // For client invoices, the group key passed in is the project PO string.
            newInvoice.ProjectPO = groupedObject as string;
        }
        else if (request.Type is InvoiceTypes.POSTPAID_ORDER or InvoiceTypes.PREPAID_ORDER)
        {
            // For order invoices, the linked external order is used when present; otherwise the
            // grouping key is taken as the external order id. Its client and project fill only
            // fields that the orders left empty.
            var exOrder = groupedObject as ExternalOrders;
            newInvoice.ExternalOrderId = exOrder?.Id ?? orders.Key as int?;
            newInvoice.ClientName ??= exOrder?.ClientName;
            newInvoice.ClientId ??= exOrder?.ClientId;
            newInvoice.ProjectName ??= exOrder?.ClientProjectName;
            newInvoice.ProjectId ??= exOrder?.ProjectId;
        }

        return newInvoice;
    }

    /// <summary>
    /// We don't need to handle duplicates as the Invoice Number and RefNo are a unique concatenation value.
    /// If duplicates are attempted to save it will fail and be sent to the try catch block with an instructional message.
    /// </summary>
    private long GetNextInvoiceNumber(WeighingSystemContext w8Ctx, long? lastUsed = null)
    {
        // If user provided a number and there is not an Invoice Number with that value just use that
        if (lastUsed.HasValue)
        {
            var next = lastUsed.Value + 1;
            if (!w8Ctx.Invoices.Any(invoice => invoice.InvoiceNumber == next.ToString()))
                return next;
        }

        // If there are no invoices yet, just return 1
        if (!w8Ctx.Invoices.Any()) return 1;

        // Otherwise get the highest value of InvoiceNumber
        return w8Ctx.Database.ExecuteScalar<long>(
            "SELECT MAX(CAST([InvoiceNumber] AS BIGINT)) FROM [Invoices]") + 1;
    }

    /// <summary>
    /// We don't need to handle duplicates as the Invoice Number and RefNo are a unique concatenation value.
    /// If duplicates are attempted to save it will fail and be sent to the try catch block with an instructional message.
    /// </summary>
    private int GetNextRefNumber(WeighingSystemContext w8Ctx, int? lastUsed)
    {
        // If user provided a number and there is not an invoice with that RefNo just use that
        if (lastUsed.HasValue)
        {
            var next = lastUsed.Value + 1;
            if (!w8Ctx.Invoices.Any(invoice => invoice.RefNo == next))
                return next;
        }

        // If there are no invoices yet, just return 1
        if (!w8Ctx.Invoices.Any()) return 1;

        // Otherwise get the highest value of RefNo
        return w8Ctx.Invoices.Max(invoice => invoice.RefNo)!.Value + 1;
    }

    /// <summary>
    /// Spreads surtax over the invoice's orders and writes it to each order's Surtax. With
    /// document-level rounding the invoice total is rounded once and shared out; otherwise each
    /// order's share is rounded on its own.
    /// </summary>
    private void RecalculateSurtaxOnInvoice(IEnumerable<Orders> orders, bool useDocumentLevelRounding,
        SurtaxType surtaxType, decimal surtaxThreshold, decimal surtaxRate)
    {
        // Orders are handled in ascending Id order, so the same set of orders always gets the same
        // split of surtax, whatever order they arrive in.
        if (orders.Count() > 1)
        {
            orders = orders.OrderBy(order => order.Id).ToList();
        }

        // Only non-deleted lines that carry VAT1 or VAT2 count towards the net total that surtax
        // applies to.
        var runningNetTotal = 0.0m;

        // Calculate runningNetTotal
        foreach (var order in orders)
        {
            foreach (var orderLine in order.OrderLines.Where(ol => ol.RecordDeleted != true))
            {
                // Orders can be Vat1, Vat2, or non-Vat (but should not be all). If an order was modified after being invoiced then that means it's orderlines have changed
                // which will change the NetTotal of the order
                if (orderLine.Vatpercent > 0 || orderLine.Vat2percent > 0)
                    runningNetTotal += orderLine.TotalNetPrice(true);
            }
        }

        var finalSurtax = 0.0m;
        var processedNetTotal = 0.0m;
        var orderNetTotal = 0.0m;
        var cappedNetSurtax = 0.0m;
        var absoluteOffsetSurtax = 0.0m;

        if (!useDocumentLevelRounding)
        {
            // Here runningNetTotal is the net total of the orders before this one, built up below.
            runningNetTotal = 0.0m;
            foreach (var order in orders)
            {
                orderNetTotal = 0.0m;
                foreach (var ol in order.OrderLines.Where(ol => ol.RecordDeleted != true))
                {
                    // Orders can be Vat1, Vat2, or non-Vat (but should not be all). If an order was modified after being invoiced then that means it's orderlines have changed
                    // which will change the NetTotal of the order
                    if (ol.Vatpercent > 0 || ol.Vat2percent > 0)
                        orderNetTotal += ol.TotalNetPrice(true);
                }

                if (surtaxType == SurtaxType.OFFSET)
                {
                    if (runningNetTotal > surtaxThreshold)
                        order.Surtax = Math.Round(orderNetTotal * surtaxRate / 100.0m, 2,
                            MidpointRounding.AwayFromZero);
                    else if (runningNetTotal + orderNetTotal > surtaxThreshold)
                    {
                        order.Surtax = Math.Round(
                            (orderNetTotal + runningNetTotal - surtaxThreshold) * (surtaxRate / 100.0m), 2,
                            MidpointRounding.AwayFromZero);
                    }
                    else
                        order.Surtax = 0;
                }
                else if (surtaxType == SurtaxType.APPLIED_ABSOLUTE)
                {
                    if (surtaxThreshold - runningNetTotal >= orderNetTotal)
                        order.Surtax = Math.Round(orderNetTotal * surtaxRate / 100.0m, 2,
                            MidpointRounding.AwayFromZero);
                    else if (surtaxThreshold - runningNetTotal > 0)
                    {
                        order.Surtax =
                            Math.Round((surtaxThreshold - runningNetTotal) * (surtaxRate / 100.0m), 2,
                                MidpointRounding.AwayFromZero);
                    }
                    else
                        order.Surtax = 0;

                    // This was the only way I found to maintain the old functionality of Surtax being capped at the threshold 
                    // even though the Surtax was applied when an order went above the threshold
                    finalSurtax += order.Surtax.Value;
                    // Keeps the total surtax for the invoice at or below threshold × rate by
                    // taking the excess off the order that went over.
                    if (finalSurtax > surtaxThreshold * (surtaxRate / 100.0m))
                    {
                        var diff = Math.Abs(finalSurtax - surtaxThreshold * (surtaxRate / 100.0m));
                        order.Surtax -= diff;
                        finalSurtax -= diff;
                    }
                }

                runningNetTotal += orderNetTotal;
                orderNetTotal = 0;
            }
        }
        else
        {
            if (surtaxType == SurtaxType.APPLIED_ABSOLUTE)
            {
                // Surtax is only charged on the net total up to the threshold
                var documentSurtax = runningNetTotal < surtaxThreshold
                    ? Math.Round(runningNetTotal * (surtaxRate / 100.0m), 2, MidpointRounding.AwayFromZero)
                    : Math.Round(surtaxThreshold * (surtaxRate / 100.0m), 2, MidpointRounding.AwayFromZero);

                // Each order takes its own rounded share until the invoice amount runs out.
                // Example: orders of 600 and 600 against 100.00 get 60.00, then the remaining
                // 40.00. The sum never exceeds the amount worked out for the whole invoice.
                foreach (var order in orders)
                {
                    orderNetTotal = order.OrderLines.TotalNetPrice();
                    cappedNetSurtax = Math.Round(orderNetTotal * (surtaxRate / 100.0m), 2,
                        MidpointRounding.AwayFromZero);

                    order.Surtax = documentSurtax - cappedNetSurtax > 0 ? cappedNetSurtax : documentSurtax;
                    // Holds what is still left to hand out to later orders.
                    documentSurtax -= order.Surtax.Value;
                }
            }
            else if (surtaxType == SurtaxType.OFFSET)
            {
                // Surtax is only charged on the net total above the threshold
                var documentSurtax = runningNetTotal < surtaxThreshold
                    ? 0.0m
                    : Math.Round((runningNetTotal - surtaxThreshold) * (surtaxRate / 100.0m), 2,
                        MidpointRounding.AwayFromZero);

                foreach (var order in orders)
                {
                    orderNetTotal = order.OrderLines.TotalNetPrice();
                    // processedNetTotal holds the net of the earlier orders only, so this branch
                    // runs once the threshold was already passed before this order.
                    if (processedNetTotal - surtaxThreshold >= 0)
                    {
                        absoluteOffsetSurtax = Math.Round(orderNetTotal * (surtaxRate / 100), 2,
                            MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // This order crosses the threshold, so only the part above it is charged.
                        // Example: 600 already processed plus 600 here against 1000 charges 200 ×
                        // 0.10 = 20.00, while the first order got 0.
                        absoluteOffsetSurtax = orderNetTotal + processedNetTotal - surtaxThreshold > 0
                            ? Math.Round((orderNetTotal + processedNetTotal - surtaxThreshold) * (surtaxRate / 100.0m),
                                2, MidpointRounding.AwayFromZero)
                            : 0.0m;
                    }

                    // Caps the order's share at what is left of the invoice amount, so rounding
                    // cannot push the sum above it.
                    order.Surtax = documentSurtax - absoluteOffsetSurtax > 0
                        ? absoluteOffsetSurtax
                        : documentSurtax;
                    documentSurtax -= order.Surtax.Value;
                    processedNetTotal += orderNetTotal;
                }
            }
        }
    }

    /// <summary>
    /// ClientEmail is assumed to be set. The body uses the client name and order number without
    /// HTML escaping.
    /// </summary>
    private EmailMessage BuildNotificationEmail(ExternalOrders exOrder)
    {
        return new EmailMessage()
        {
            SendTo = new List<EmailAddress> { new EmailAddress(exOrder.ClientEmail!, exOrder.ClientName) },
            Subject = $"Quote Request #{exOrder.OrderNo}",
            Body = "<html><body>" +
                   $"Hi {exOrder.ClientName}, " +
                   "<br>" +
                   $"<p>An invoice for your order number {exOrder.OrderNo} has been created</p>" +
                   $"<p>You can view the invoice in the Orders tab located <a href='https://portal.example/#/home/quotes/{exOrder.Id}'>here</a>, " +
                   $"or by logging into https://portal.example and navigating to 'Quotes/Pre-Order'</p>" +
                   "</body></html>",
            IsHTML = true
        };
    }

    /// <summary>
    /// Reports whether the site database is new enough for this module. Older sites are blocked and
    /// pointed to V2.
    /// </summary>
    private SupportCheckView TargetDBSupported(in WeighingSystemContext w8Ctx)
    {
        var modSupport = new SupportCheckView()
        {
            ModuleName = "v3 Invoices",
            RequiredVersion = "6.22.08 or later",
            LocationVersion = w8Ctx.DbVersion,
            ActionData = null
        };

        if (w8Ctx.NumericDbVersion < _minSupportedVersion)
        {
            modSupport.IsSupported = false;
            modSupport.ModuleState = ModuleState.Unavailable;
            modSupport.Message =
                "Target Weighing System version does not meet the minimum required version of 6.22.08. Please use V2 for invoice management";
        }
        else
        {
            modSupport.IsSupported = true;
            modSupport.ModuleState = ModuleState.Ok;
        }

        return modSupport;
    }

    /// <summary>
    /// Refunds every payment on the invoice and updates the payment status of the affected orders
    /// and of the invoice. All of this runs in one transaction, so a failure before Commit leaves
    /// none of it saved.
    /// </summary>
    private async Task<List<Payments>> RefundAllPaymentsAsync(Invoices invoice, AuthResult authResult, bool demoMode,
        WeighingSystemContext w8Ctx)
    {
        List<Payments> newRefunds;
        using (var transaction = w8Ctx.Database.BeginTransaction())
        {
            var createRefundRequest = new CreatePaymentRefundRequest()
            {
                EntityType = RefundPaymentEntity.INVOICE,
                EntityId = invoice.Id
            };

            var appSettings =
                new AppSettingsManager(w8Ctx);

            #region Set up the PaymentsManager

            // The manager is given the same transaction so that its work commits or rolls back
            // together with the saves below.
            var paymentsManager =
                new PaymentsManager(authResult, Request, w8Ctx)
                {
                    SqlTransaction = transaction
                };

            newRefunds = await paymentsManager.ProcessRefundRequestAsync(createRefundRequest, demoMode);

            #endregion

            // Save the Refunds first before updating Order payment statuses
            w8Ctx.Payments.AddRange(newRefunds);
            // Refunds are saved before order statuses are recalculated, so the status update can
            // see them in the database.
            w8Ctx.SaveChanges();

            // Update Affected Orders
            var affectedOrderIds =
                (from refund in newRefunds
                 from paymentDetail in refund.PaymentDetails
                 where paymentDetail.OrderID.HasValue
                 select paymentDetail.OrderID!.Value).ToList();

            // Order lines and project are loaded because UpdatePaymentStatus works out order
            // totals from them. An order that appears in several payment details is still loaded
            // only once.
            var ordersToUpdate = w8Ctx.Orders!
                .Include(order => order.OrderLines)
                .Include(order => order.Project)
                .Where(order => affectedOrderIds.Contains(order.Id)).ToList();
            foreach (var orderToUp in ordersToUpdate)
            {
                // Price settings are read per department, since orders on one invoice can belong
                // to different departments.
                var priceCalcSettings = appSettings.GetPriceCalcSettings(orderToUp.DepartmentId, true);
                orderToUp.UpdatePaymentStatus(w8Ctx, true, priceCalcSettings);
            }

            // The invoice status is updated after its orders, so it reflects their new payment
            // state.
            await invoice.UpdatePaymentStatusAsync(w8Ctx);
            w8Ctx.SaveChanges();

            transaction.Commit();
        }

        return newRefunds;
    }
}
