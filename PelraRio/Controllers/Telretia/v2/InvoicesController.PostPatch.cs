/*
 * Creates and updates invoices for a yard through the weighing-system database context. The POST
 * action authorizes the caller and checks that the target database is supported. It then settles
 * the starting invoice number and builds an authorization-filtered order query. Depending on the
 * invoice type, it creates one invoice per order, or one per client, project, PO number or
 * external order group, and stamps each order with its invoice number. All new invoices and order
 * changes are saved in one SaveChanges call before any queued notification emails are sent, while
 * the PATCH action loads one invoice, refuses payment-type and status changes once it is Paid, and
 * saves the edited fields.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response.General;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Data;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.ErrorHandling.Models;

namespace PelraRio.Controllers.Telretia.v2
{
    public partial class InvoicesController : ControllerBase
    {
        /// <summary>
        /// Returns Created with the new invoices wrapped in a single-page search result; bad input
        /// surfaces as InvalidInputException and an unsupported database as a 409 carrying the
        /// support check.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(SearchResultsView<InvoiceView>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(SupportCheckView), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        public IActionResult OnPostInvoice([FromRoute]int yardId,[FromBody] CreateW8InvoiceRequest invoiceRequest)
        {
            // The authorization result is reused later: it narrows the order query through
            // ApplyAuthFilters and supplies the yard name used as the email display name.
            AuthResult authResult = _authSvc.Authorize(this.Request, yardId, true);
            if (!ModelState.IsValid)
            {
                // Model-binding errors stop the request before any database context is opened.
                throw new InvalidInputException(ModelState);
            }
            using WeighingSystemContext context = ContextBuilder.CreateW8Context(yardId);
            // Checked before any query, so an unsupported database gets a 409 with the check
            // details instead of failing partway through invoicing.
            SupportCheckView supportCheckView = TargetDBSupported(in context);
            if (!supportCheckView.IsSupported)
            {
                return Conflict(supportCheckView);
            }

            //Validate the user-supplied startingInvoice number is not already assigned to an invoice. Will not validate the acc system level invoice number has never been
            //used before, but will validate we aren't double-assigning this particular invoice number.
            if (!string.IsNullOrEmpty(invoiceRequest.StartingInvoiceNumber))
            {
                // The filter on RecordDeleted also matches rows where the flag is null, so only
                // rows explicitly marked deleted are ignored. Only the starting number is checked;
                // the later numbers in the run come from GetNextInvoiceNumber.
                bool invoiceAlreadyExists = context.Invoices.Any(inv => inv.InvoiceNumber == invoiceRequest.StartingInvoiceNumber && inv.RecordDeleted != true);
                if (invoiceAlreadyExists)
                {
                    throw new InvalidInputException("Invoice number " + invoiceRequest.StartingInvoiceNumber + " already exists");
                }
            }   
            else
            {
                //since we are trying to create invoices and the user didn't supply a starting invoice number, we need to calculate it ourselves.
                invoiceRequest.StartingInvoiceNumber = GetNextInvoiceNumber(context).ToString();
            }

            //FromDate and ToDate can be null if OrderIds is provided
            //They are only required when OrderIds are not provided
            //Used to query eligible orders and date ranges
            if (invoiceRequest.OrderIds.IsNullOrEmpty() && (!invoiceRequest.FromDate.HasValue || !invoiceRequest.ToDate.HasValue))
            {
                // Example: a request with no OrderIds, a FromDate and no ToDate is rejected here;
                // once any OrderIds are present, both dates may be null.
                throw new InvalidInputException("FromDate and ToDate must be supplied when not specifying OrderIds in the request");
            }

            #region Collect required core data

            // Department price settings are read once and reused for every surtax recalculation
            // and every CreateInvoice call below.
            AppSettingsManager appSettManager = new AppSettingsManager(context);
            //Extract department info from the request if possible
            PriceCalculationSettings deptSettings = appSettManager.GetPriceCalcSettings(invoiceRequest.DepartmentId);

            //Set/cleanup retrieved values from the request
            invoiceRequest.Status = string.IsNullOrEmpty(invoiceRequest.Status) ? "Unpaid" : invoiceRequest.Status.ToTitleCase();
            // Empty status and payment type fall back to Unpaid and Other; supplied values are
            // passed through ToTitleCase, and the PATCH action compares status against the literal
            // Paid.
            invoiceRequest.PaymentType = string.IsNullOrEmpty(invoiceRequest.PaymentType) ? "Other" : invoiceRequest.PaymentType.ToTitleCase();
            // A missing invoice date defaults to the current UTC time, set once on the request
            // before any invoice is built.
            invoiceRequest.InvoiceDate = invoiceRequest.InvoiceDate ?? DateTime.UtcNow;

            // The starting number must be numeric: long.Parse throws FormatException on text with
            // letters, including a user-supplied value that passed the duplicate check.
            long currentInvoiceNo = long.Parse(invoiceRequest.StartingInvoiceNumber);
            //generate the current W8 invoice number
            int currentRefNumber = (context.Invoices.Any() ? context.Invoices.Max(inv => inv.RefNo) + 1 : 1) ?? 1;

            // The reference number above starts one past the highest RefNo. With a maximum of 41
            // the first invoice gets 42. With no invoices, or a null maximum that makes the sum
            // null, it starts at 1.
            IQueryable<Orders> matchingOrders;
            
            // BuildOrderQuery shapes the query from the request; nothing runs against the database
            // until a case below materializes it.
            matchingOrders = BuildOrderQuery(context, invoiceRequest);

            // Authorization filters are applied before any case enumerates the query, so every
            // grouping sees only orders the caller may access.
            matchingOrders = matchingOrders.ApplyAuthFilters(authResult, yardId);
            // Invoices are collected here and added to the context only after the switch, so a
            // case that exits early leaves nothing saved.
            List<Invoices> newInvoices = new List<Invoices>();
            // Only the external-order path queues emails; the other invoice types leave this list
            // empty.
            List<EmailMessage> emailNotifications = new List<EmailMessage>();

            #endregion

            // An unrecognised type falls to the default branch, which creates nothing; SaveChanges
            // still runs and the response lists zero invoices.
            switch (invoiceRequest.Type)
            {
                // One invoice per order, in the order the query returns them.
                case InvoiceTypes.Individual:
                    List<Orders> individualOrders = matchingOrders.ToList();

                    foreach (Orders order in individualOrders)
                    {
                        // Recalculation runs only when the flag is explicitly true, with null
                        // counting as false, and the database version number is at least 620100.
                        // It runs before CreateInvoice, so the invoice is built from the updated
                        // order.
                        if (invoiceRequest.RecalculateSurtaxOnInvoice == true
                            && context.NumericDbVersion >= 620100)
                        {
                            // Wrapped in a one-element list because the recalculation takes a
                            // collection of orders.
                            List<Orders> ordersToUpdate = new() { order };
                            //If surtax is calculated on the print date, update the orders with the current surtax rate.
                            RecalculateSurtaxOnInvoice(ordersToUpdate, deptSettings.UseDocumentLevelRounding,
                                deptSettings.DepartmentSurtaxType, deptSettings.DepartmentSurtaxThreshold, deptSettings.DepartmentSurtaxRate);
                        }

                        // Example: starting at 1000 with three orders, the first invoice gets 1000
                        // and each later one gets whatever GetNextInvoiceNumber returns from the
                        // previous number.
                        newInvoices.Add(CreateInvoice(invoiceRequest, order, currentInvoiceNo, currentRefNumber, deptSettings));

                        // The order is tracked by the context, so this assignment is persisted by
                        // the same SaveChanges that inserts the invoice.
                        order.InvoiceNumber = currentInvoiceNo.ToString();
                        //iterate the invoice numbers
                        currentInvoiceNo = GetNextInvoiceNumber(context, currentInvoiceNo);
                        currentRefNumber = GetNextRefNumber(context, currentRefNumber);
                    }
                    break;

                case InvoiceTypes.Client:
                    // The ids are required because the grouping below keeps only orders whose
                    // client is in this list; without them no group could form.
                    if (invoiceRequest.ClientIds.IsNullOrEmpty())
                    {
                        throw new InvalidInputException("Must specify ClientIds when creating invoices grouped by clients");
                    }

                    // Include loads each order's Client so the first order's Client is populated
                    // for CreateInvoice. ToList ends the database query, and GroupBy then runs in
                    // memory, keyed by client id.
                    IEnumerable<IGrouping<int?, Orders>> clientGroupedOrders = matchingOrders
                        .Include(order => order.Client)
                        //Only include orders that match the passed ClientIds
                        .Where(order => order.ClientId.HasValue && invoiceRequest.ClientIds.Contains(order.ClientId.Value))
                        .ToList()
                        .GroupBy(order => order.ClientId);

                    foreach (IGrouping<int?, Orders> group in clientGroupedOrders)
                    {
                        if (invoiceRequest.RecalculateSurtaxOnInvoice == true
                            && context.NumericDbVersion >= 620100)
                        {
                            //If surtax is calculated on the print date, update the orders with the current surtax rate.
                            RecalculateSurtaxOnInvoice(group, deptSettings.UseDocumentLevelRounding,
                                deptSettings.DepartmentSurtaxType, deptSettings.DepartmentSurtaxThreshold, deptSettings.DepartmentSurtaxRate);
                        }

                        // Groups produced by GroupBy are never empty, so FirstOrDefault yields the
                        // group's first order, and its client is passed to CreateInvoice.
                        newInvoices.Add(CreateInvoice(invoiceRequest, group, currentInvoiceNo, currentRefNumber, group.FirstOrDefault().Client, deptSettings));
                        //Apply the generated ewi number to this order
                        foreach (Orders order in group)
                        {
                            // Every order in the group carries the same invoice number, tying them
                            // all to the single invoice.
                            order.InvoiceNumber = currentInvoiceNo.ToString();
                        }
                        //iterate from the generated ewi number
                        currentInvoiceNo = GetNextInvoiceNumber(context, currentInvoiceNo);
                        currentRefNumber = GetNextRefNumber(context, currentRefNumber);
                    }
                    break;

                case InvoiceTypes.Project:
                    // Same rule as for ClientIds: the project filter below needs this list to
                    // select anything.
                    if (invoiceRequest.ProjectIds.IsNullOrEmpty())
                    {
                        throw new InvalidInputException("Must specify ProjectIds when creating invoices grouped by projects");
                    }

                    // Project is loaded so the first order's Project can be handed to
                    // CreateInvoice.
                    IEnumerable<IGrouping<int?, Orders>> projectGroupedOrders = matchingOrders
                        .Include(order => order.Project)
                        //Only include orders that match the passed ProjectIds
                        .Where(order => order.ProjectId.HasValue && invoiceRequest.ProjectIds.Contains(order.ProjectId.Value))
                        .ToList()
                        .GroupBy(order => order.ProjectId);

                    foreach (IGrouping<int?, Orders> group in projectGroupedOrders)
                    {
                        if (invoiceRequest.RecalculateSurtaxOnInvoice == true
                            && context.NumericDbVersion >= 620100)
                        {
                            //If surtax is calculated on the print date, update the orders with the current surtax rate.
                            RecalculateSurtaxOnInvoice(group, deptSettings.UseDocumentLevelRounding,
                                deptSettings.DepartmentSurtaxType, deptSettings.DepartmentSurtaxThreshold, deptSettings.DepartmentSurtaxRate);
                        }

                        newInvoices.Add(CreateInvoice(invoiceRequest, group, currentInvoiceNo, currentRefNumber, group.FirstOrDefault().Project, deptSettings));
                        //Apply the generated ewi number to this order
                        foreach (Orders order in group)
                        {
                            order.InvoiceNumber = currentInvoiceNo.ToString();
                        }
                        //iterate from the generated ewi number
                        currentInvoiceNo = GetNextInvoiceNumber(context, currentInvoiceNo);
                        currentRefNumber = GetNextRefNumber(context, currentRefNumber);
                    }
                    break;

                case InvoiceTypes.PurchaseOrderNumber:
                    // PO numbers are matched against the project's Address2 value rather than a
                    // field on the order itself.
                    if (invoiceRequest.PONumbers.IsNullOrEmpty())
                    {
                        throw new InvalidInputException("Must specify PONumbers when creating invoices grouped by Project PO Number");
                    }

                    // The ProjectId check in the filter comes before Address2 is read. Groups are
                    // keyed by that Address2 string, which is passed to CreateInvoice as the group
                    // key.
                    IEnumerable<IGrouping<string, Orders>> projectPOGroupedOrders = matchingOrders
                        .Include(order => order.Project)
                        //Only include orders that match the passed PONumbers
                        .Where(order => order.ProjectId.HasValue && invoiceRequest.PONumbers.Contains(order.Project.Address2))
                        .ToList()
                        .GroupBy(order => order.Project.Address2);

                    foreach (IGrouping<string, Orders> group in projectPOGroupedOrders)
                    {
                        if (invoiceRequest.RecalculateSurtaxOnInvoice == true
                            && context.NumericDbVersion >= 620100)
                        {
                            //If surtax is calculated on the print date, update the orders with the current surtax rate.
                            RecalculateSurtaxOnInvoice(group, deptSettings.UseDocumentLevelRounding,
                                deptSettings.DepartmentSurtaxType, deptSettings.DepartmentSurtaxThreshold, deptSettings.DepartmentSurtaxRate);
                        }

                        newInvoices.Add(CreateInvoice(invoiceRequest, group, currentInvoiceNo, currentRefNumber, group.Key, deptSettings));
                        //Apply the generated ewi number to this order
                        foreach (Orders order in group)
                        {
                            order.InvoiceNumber = currentInvoiceNo.ToString();
                        }
                        //iterate from the generated ewi number
                        currentInvoiceNo = GetNextInvoiceNumber(context, currentInvoiceNo);
                        currentRefNumber = GetNextRefNumber(context, currentRefNumber);
                    }
                    break;

                // Purchase and sales external-order types share one path; the record type of the
                // loaded external order decides whether an email is queued.
                case InvoiceTypes.ExternalOrderPurchase:
                case InvoiceTypes.ExternalOrderSales:
                    if (invoiceRequest.ExternalOrderIds.IsNullOrEmpty())
                    {
                        throw new InvalidInputException("Must specify ExternalOrderIds when creating invoices grouped by ExternalOrder");
                    }

                    // No Include is used here; each group's external order row is loaded
                    // separately with Find inside the loop.
                    IEnumerable<IGrouping<int?, Orders>> externalOrderGroupedOrders = matchingOrders
                        //Only include orders that match the passed ExternalOrderIds
                        .Where(order => order.ExternalOrderId.HasValue && invoiceRequest.ExternalOrderIds.Contains(order.ExternalOrderId.Value))
                        .ToList()
                        .GroupBy(order => order.ExternalOrderId);

                    foreach (IGrouping<int?, Orders> group in externalOrderGroupedOrders)
                    {
                        if (invoiceRequest.RecalculateSurtaxOnInvoice == true
                            && context.NumericDbVersion >= 620100)
                        {
                            //If surtax is calculated on the print date, update the orders with the current surtax rate.
                            RecalculateSurtaxOnInvoice(group, deptSettings.UseDocumentLevelRounding,
                                deptSettings.DepartmentSurtaxType, deptSettings.DepartmentSurtaxThreshold, deptSettings.DepartmentSurtaxRate);
                        }

                        //Locate the external order for this group
                        ExternalOrders targetOrder = context.ExternalOrders.Find(group.Key);
                        // Returning here skips SaveChanges, and the context is then disposed.
                        // Invoice numbers and surtax changes already applied in memory to earlier
                        // groups are discarded along with the invoices.
                        if (targetOrder is null)
                        {
                            return StatusCode(StatusCodes.Status500InternalServerError, 
                                new ErrorResultView("Internal Error", $"External Order ID {group.Key} does not exist, however, orders are found with the ExternalOrderID value of {group.Key}"));
                        }

                        newInvoices.Add(CreateInvoice(invoiceRequest, group, currentInvoiceNo, currentRefNumber, group.FirstOrDefault().ExternalOrder, deptSettings));
                        //Apply the generated ewi number to this order
                        foreach (Orders order in group)
                        {
                            order.InvoiceNumber = currentInvoiceNo.ToString();
                        }
                        //iterate from the generated ewi number
                        currentInvoiceNo = GetNextInvoiceNumber(context, currentInvoiceNo);
                        currentRefNumber = GetNextRefNumber(context, currentRefNumber);

                        //Only notify the client if the external order is a Sales RT
                        if (targetOrder.RecordType == "5" && !string.IsNullOrEmpty(targetOrder.ClientEmail))
                        {
                            // A qualifying external order with no client email is still invoiced;
                            // only the email is skipped.
                            emailNotifications.Add(BuildNotificationEmail(targetOrder));
                        }

                        // The status change is tracked and saved with the invoices, and it is set
                        // whether or not an email was queued.
                        targetOrder.Processed = ExternalOrderStatus.Invoiced;
                    }

                    break;

                default:
                    break;
            }

            foreach (Invoices newInvoice in newInvoices)
            {
                //  add the invoice to the context, but don't commit the changes to the database yet...
                context.Invoices.Add(newInvoice);
            }

            //Commit all the changes to the database:
            context.SaveChanges();

            // Emails go out only after SaveChanges succeeds, so customers are notified only
            // about invoices that were stored.
            if(emailNotifications.Count > 0)
            {
                List<Task> emailTasks = new List<Task>();
                // One helper sends every message under the yard's location name; a null name is
                // passed on when the caller's account has no location with this yard id.
                EmailHelper emailHelper = new EmailHelper();

                string? yardName = authResult.AuthedAccount.Locations.FirstOrDefault(loc => loc.Id == yardId)?.Name;
                emailHelper.SetDisplayName(yardName);

                foreach (EmailMessage email in emailNotifications)
                {
                    try
                    {
                        // The catch covers only exceptions thrown synchronously by SendEmailAsync
                        // before it returns a task. That message is skipped and the rest are still
                        // attempted.
                        emailTasks.Add(emailHelper.SendEmailAsync(email));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // This blocks until every send finishes. A send that faults inside its
                // task surfaces here as an AggregateException and does not affect the result.
                try
                {
                    Task.WaitAll(emailTasks.ToArray());
                }
                catch (AggregateException)
                {
                }
            }

            // The result is always a single page holding every new invoice, so page size, total
            // and returned counts all equal the invoice count.
            SearchResultsView<InvoiceView> resultsView = new SearchResultsView<InvoiceView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = 1,
                    PageSize = newInvoices.Count(),
                    TotalResults = newInvoices.Count(),
                    RecordsReturned = newInvoices.Count()
                },
                Results = newInvoices.Select(invoice => new InvoiceView(invoice)).ToArray()
            };

            // Created is given an empty location value, so the response carries the body without a
            // resource address.
            return Created(string.Empty, resultsView);
        }

        /// <summary>
        /// Updates the payment type, status and remarks of one invoice and returns the refreshed
        /// view. The request's RecordEdited value, when present, becomes both the edit stamp and
        /// the completion date.
        /// </summary>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(SearchResultsView<InvoiceView>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(SupportCheckView), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        public IActionResult OnPatchInvoice([FromRoute] int yardId, [FromRoute] int id, [FromBody] PatchW8InvoiceRequest patchReqeust)
        {
            AuthResult authResult = _authSvc.Authorize(this.Request, yardId, true);

            // Declared outside the using block so the view built from the entity can be returned
            // after the context is disposed.
            InvoiceView invoiceView = null;
            using (WeighingSystemContext context = ContextBuilder.CreateW8Context(yardId))
            {
                SupportCheckView supportCheckView = TargetDBSupported(in context);
                if (!supportCheckView.IsSupported)
                {
                    return Conflict(supportCheckView);
                }

                // Find looks up by primary key, so id is the invoice's key, not its invoice
                // number.
                Invoices invoice = context.Invoices.Find(id);
                if (invoice == null)
                {
                    throw new EntityNotFoundException($"Unable to locate invoice by id {id}");
                }
                // Permission is checked against the loaded row, so a caller authorized for the
                // yard can still be refused write access to this invoice.
                if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.Write, yardId))
                {
                    throw new InsufficientPermissionsException();
                }

                // An empty or null payment type means leave it unchanged. Because this check runs
                // first, a request changing both fields on a paid invoice reports the payment-type
                // conflict, and returning skips SaveChanges, so nothing is stored.
                if (!string.IsNullOrEmpty(patchReqeust.PaymentType))
                {
                    if (invoice.Status == "Paid")
                    {
                        return Conflict(new ErrorResultView("Invalid Operation", "Unable to update target invoice payment method because it is already marked as paid"));
                    }
                    invoice.PaymentType = patchReqeust.PaymentType.ToTitleCase();
                }

                if (!string.IsNullOrEmpty(patchReqeust.Status))
                {
                    if (invoice.Status == "Paid")
                    {
                        return Conflict(new ErrorResultView("Invalid Operation", "Unable to update target invoice status because it is marked as paid"));
                    }

                    // The normalized value is what gets compared with Paid below, so a lower-case
                    // value counts only if ToTitleCase turns it into Paid.
                    patchReqeust.Status = patchReqeust.Status.ToTitleCase();
                    invoice.Status = patchReqeust.Status;
                    if (patchReqeust.Status == "Paid")
                    {
                        // CompletedDate is set only on the change to Paid; an invoice already Paid
                        // never reaches this line because of the check above.
                        invoice.CompletedDate = patchReqeust.RecordEdited ?? DateTime.UtcNow;
                    }
                }

                //Remarks will be nullable (null means do not change):
                if (patchReqeust.Remarks != null)
                {
                    // An empty string is not null, so it clears the remarks.
                    invoice.Remarks = patchReqeust.Remarks;
                }

                // The edit stamp is written on every successful patch, even one that changes no
                // other field.
                invoice.RecordEdited = patchReqeust.RecordEdited ?? DateTime.UtcNow;

                context.SaveChanges();

                // Built before the context is disposed, from the entity values just saved.
                invoiceView = new InvoiceView(invoice);
            }

            return Ok(invoiceView);
        }

    }
}
