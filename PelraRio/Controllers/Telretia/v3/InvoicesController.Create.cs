using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.APIModels.Request.v3;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Data;

namespace PelraRio.Controllers.Telretia.v3
{
    public partial class InvoicesController : ControllerBase
    {

        /// <summary>
        /// Create Invoice
        /// </summary>
        /// <remarks>
        /// *All Endpoints require either a Bearer (JWT from your account or an API Key).* <br />
        /// 
        /// "ToDate" is extended to 23:59:59 of the supplied ToDate (ToDate: "2023-12-11" assumes "2023-12-11 23:59"). 
        /// 
        /// OrderIds and ([FromDate,ToDate])
        /// - If OrderIds is specified, it will search for matching orders 
        /// - If OrderIds is NOT specified and ToDate and FromDate are, it will search for orders based on WeighDate
        /// - If OrderIds is NOT specified and ToDate and FromDate aren't, it will search for orders based on InvoiceDate and DepartmentId
        /// </remarks>
        /// 
        /// <response code="201">
        /// If creating multiple invoices, the invoice number will be incremented by the amount of invoices being updated.
        /// 
        /// Example: 4 invoices being created, starting invoice number is 10: resulting invoice numbers will be [10,11,12,13].
        /// </response>
        /// <response code="400">If the invoice number is already in use</response>
        [HttpPost]
        [Consumes("application/json", "application/xml")]
        [ProducesResponseType(StatusCodes.Status201Created, Type = typeof(SearchResultsView<InvoiceView>))]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(ErrorResultView))]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError, Type = typeof(ErrorResultView))]
        public async Task<IActionResult> CreateInvoice([FromBody] CreateInvoiceRequest invoiceRequest, [FromRoute] int locationId)
        {

            // Authorization comes before model validation, so an unauthorized caller never gets
            // validation details.
            var authRes = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);
            if (!ModelState.IsValid)
                throw new InvalidInputException(ModelState);

            using (var weighingsystemContext = _ixdero.CreateW8Context(locationId, false))
            {

                // The check fails only on an explicit false; a null result is allowed to go ahead.
                var supportedResult = TargetDBSupported(weighingsystemContext);
                if (supportedResult?.IsSupported == false)
                {
                    throw new NotSupportedException("Target database does not support this version. Please use the `SupportCheck` endpoint for more details");
                }

                // When no starting number is given, the next free number is generated. A supplied
                // number is checked only for itself; numbers after it that already exist are not
                // checked.
                if (string.IsNullOrEmpty(invoiceRequest.StartingInvoiceNumber))
                    invoiceRequest.StartingInvoiceNumber = GetNextInvoiceNumber(weighingsystemContext).ToString();
                else if (await weighingsystemContext.Invoices.AnyAsync(inv => inv.InvoiceNumber == invoiceRequest.StartingInvoiceNumber && inv.RecordDeleted != true) == true)
                    throw new InvalidInputException($"Invoice number {invoiceRequest.StartingInvoiceNumber} already exists");


                // make sure we have a lookup date range
                if (invoiceRequest.OrderIds.IsNullOrEmpty() && (!invoiceRequest.FromDate.HasValue || !invoiceRequest.ToDate.HasValue))
                    throw new InvalidInputException("FromDate and ToDate must be supplied when not specifying OrderIds in the request");

                var appSettings = new Common.BOExtensions.Managers.AppSettingsManager(weighingsystemContext);

                // set defaults
                var departmentSettings = appSettings.GetPriceCalcSettings(invoiceRequest.DepartmentId, false);
                invoiceRequest.InvoiceDate ??= DateTime.UtcNow;
                // long.Parse throws a FormatException when a caller-supplied starting number is
                // not numeric, so only numeric invoice numbers are accepted.
                long? invoiceNumber = long.Parse(invoiceRequest.StartingInvoiceNumber);
                // RefNo continues from the highest existing value over all invoices, including
                // deleted ones; with no invoices, or only null RefNo values, it starts at 1.
                // Example: max RefNo 41 gives 42.
                int? refNumber =
                    weighingsystemContext.Invoices.Any()
                        ? weighingsystemContext.Invoices.Max(inv => inv.RefNo) + 1 ?? 1
                        : 1;
                
                // Redundant after the ?? 1 above, but it keeps refNumber.Value below from
                // throwing.
                refNumber ??= 1;

                // Auth filters are applied to the base query, so every invoice type only sees
                // orders the caller may access.
                var orderQuery = BuildOrderQuery(weighingsystemContext, invoiceRequest)
                    .ApplyAuthFilters(authRes, locationId);


                var invoices = new List<Invoices>();
                var emailMessages = new List<EmailMessage>();
                switch (invoiceRequest.Type)
                {
                    /// Standard Invoice - Get all orders that fit the query. Generate 1 invoice per order...
                    case InvoiceTypes.Standard:
                        // A standard invoice is one per order; an empty result means no invoices,
                        // and a 201 with an empty list is returned.
                        var orders = orderQuery.ToList();

                        foreach (var order in orders)
                        {
                            // Surtax is recalculated only when it is requested and the database
                            // version is at least 620100; older databases keep the stored surtax.
                            if (invoiceRequest.RecalculateSurtaxOnInvoice == true && weighingsystemContext.NumericDbVersion >= 620100)
                                RecalculateSurtaxOnInvoice(new List<Orders> { order }, departmentSettings.UseDocumentLevelRounding, departmentSettings.DepartmentSurtaxType, departmentSettings.DepartmentSurtaxThreshold, departmentSettings.DepartmentSurtaxRate);
                            invoices.Add(CreateInvoice(invoiceRequest, order, invoiceNumber.Value, refNumber.Value, departmentSettings));

                            // Each order gets the invoice number it was billed under, so the
                            // orders and their invoice are saved together by the single
                            // SaveChangesAsync below.
                            order.InvoiceNumber = invoiceNumber.ToString();

                            // Numbers advance only after an invoice is built, so N invoices use N
                            // numbers from the starting number on, matching the 201 example: start
                            // 10 with 4 invoices gives 10..13.
                            invoiceNumber = GetNextInvoiceNumber(weighingsystemContext, invoiceNumber);
                            refNumber = GetNextRefNumber(weighingsystemContext, refNumber);
                        }

                        break;
                    /// Client Invoice - Generate Groups of orders per client
                    case InvoiceTypes.Client:
                        if (invoiceRequest.ClientIds.IsNullOrEmpty())
                            throw new InvalidInputException("Must specify ClientIds when creating invoices grouped by clients");

                        // group by client for creating clientInvoices
                        var ordersForClients = await orderQuery
                            .Include(order => order.Client) // include client to use in invoice defaults
                            .Where(order => order.ClientId.HasValue && invoiceRequest.ClientIds.Contains((int)order.ClientId))
                            .ToListAsync();

                        // Orders with no client were filtered out above, so every group key is a
                        // real client and First() always has an order to read the client from.
                        var orderGroupingForClients = ordersForClients.GroupBy(order => order.ClientId);
                        foreach (var clientGroup in orderGroupingForClients)
                        {
                            // get all orders under current client
                            if (invoiceRequest.RecalculateSurtaxOnInvoice == true && weighingsystemContext.NumericDbVersion >= 620100)
                                RecalculateSurtaxOnInvoice(clientGroup, departmentSettings.UseDocumentLevelRounding, departmentSettings.DepartmentSurtaxType, departmentSettings.DepartmentSurtaxThreshold, departmentSettings.DepartmentSurtaxRate);
                            invoices.Add(CreateInvoice(invoiceRequest, clientGroup, invoiceNumber.Value, refNumber.Value, clientGroup.First().Client, departmentSettings));

                            foreach (var order in clientGroup)
                            {
                                order.InvoiceNumber = invoiceNumber.ToString();
                            }

                            invoiceNumber = GetNextInvoiceNumber(weighingsystemContext, invoiceNumber);
                            refNumber = GetNextRefNumber(weighingsystemContext, refNumber);
                        }
                        break;
                    /// Project Invoice - Generate Groups of orders per project                        
                    case InvoiceTypes.Project:
                        if (invoiceRequest.ProjectIds.IsNullOrEmpty())
                            throw new InvalidInputException("Must specify ProjectIds when creating invoices grouped by projects");


                        // group by project for creating projectInvoices
                        var ordersForProjects = await orderQuery
                            .Include(order => order.Project) // include project to use in invoice defaults
                            .Where(order => order.ProjectId.HasValue && invoiceRequest.ProjectIds.Contains((int)order.ProjectId))
                            .ToListAsync();


                        var orderGroupingForProjects = ordersForProjects.GroupBy(order => order.ProjectId);
                        foreach (var projectGroup in orderGroupingForProjects)
                        {
                            // get all orders under current project
                            if (invoiceRequest.RecalculateSurtaxOnInvoice == true && weighingsystemContext.NumericDbVersion >= 620100)
                                RecalculateSurtaxOnInvoice(projectGroup, departmentSettings.UseDocumentLevelRounding, departmentSettings.DepartmentSurtaxType, departmentSettings.DepartmentSurtaxThreshold, departmentSettings.DepartmentSurtaxRate);
                            invoices.Add(CreateInvoice(invoiceRequest, projectGroup, invoiceNumber.Value, refNumber.Value, projectGroup.First().Project, departmentSettings));

                            foreach (var order in projectGroup)
                            {
                                order.InvoiceNumber = invoiceNumber.ToString();
                            }

                            invoiceNumber = GetNextInvoiceNumber(weighingsystemContext, invoiceNumber);
                            refNumber = GetNextRefNumber(weighingsystemContext, refNumber);
                        }
                        break;
                    /// Project PO Number - Generate Groups of orders per project PO Number (Project.Address2)
                    case InvoiceTypes.ProjectPONumber:
                        if (invoiceRequest.PONumbers.IsNullOrEmpty())
                            throw new InvalidInputException("Must specify PONumbers when creating invoices grouped by Project PO Number");

                        // group by project PO numbers
                        var ordersForProjectsPOs = await orderQuery
                            .Include(order => order.Project)  // include project to use in invoice defaults
                            .Where(order => order.ProjectId.HasValue && invoiceRequest.PONumbers.Contains(order.Project.Address2))
                            .ToListAsync();

                        // Grouping is by the PO text in Project.Address2, so orders from different
                        // projects that share a PO number end up on one invoice.
                        var orderGroupingForProjectsPONumbers = ordersForProjectsPOs.GroupBy(order => order.Project.Address2);
                        foreach (var projectPOGroup in orderGroupingForProjectsPONumbers)
                        {
                            // get all orders under current project PO
                            if (invoiceRequest.RecalculateSurtaxOnInvoice == true && weighingsystemContext.NumericDbVersion >= 620100)
                                RecalculateSurtaxOnInvoice(projectPOGroup, departmentSettings.UseDocumentLevelRounding, departmentSettings.DepartmentSurtaxType, departmentSettings.DepartmentSurtaxThreshold, departmentSettings.DepartmentSurtaxRate);
                            // The PO group passes its key string instead of an entity, because no
                            // single project owns the group.
                            invoices.Add(CreateInvoice(invoiceRequest, projectPOGroup, invoiceNumber.Value, refNumber.Value, projectPOGroup.Key, departmentSettings));

                            foreach (var order in projectPOGroup)
                            {
                                order.InvoiceNumber = invoiceNumber.ToString();
                            }

                            invoiceNumber = GetNextInvoiceNumber(weighingsystemContext, invoiceNumber);
                            refNumber = GetNextRefNumber(weighingsystemContext, refNumber);
                        }
                        break;

                    /// ExternalOrder or eWOW - Generate Groups of orders per ExternalOrderID
                    case InvoiceTypes.ExternalOrder:
                    case InvoiceTypes.eWOW:

                        if (invoiceRequest.ExternalOrderIds.IsNullOrEmpty())
                            throw new InvalidInputException("Must specify ExternalOrderIds when creating invoices grouped by ExternalOrder");

                        var ordersByExternalOrders = await orderQuery
                            .Where(order => order.ExternalOrderId.HasValue && invoiceRequest.ExternalOrderIds.Contains((int)order.ExternalOrderId))
                            .ToListAsync();

                        // The query is filtered to orders with ExternalOrderId, so every group key
                        // is non-null.
                        var orderGroupingsByExernalOrders = ordersByExternalOrders.GroupBy(order => order.ExternalOrderId);
                        foreach (var externalOrderGroup in orderGroupingsByExernalOrders)
                        {
                            // get all orders under current external order
                            if (invoiceRequest.RecalculateSurtaxOnInvoice == true && weighingsystemContext.NumericDbVersion >= 620100)
                                RecalculateSurtaxOnInvoice(externalOrderGroup, departmentSettings.UseDocumentLevelRounding, departmentSettings.DepartmentSurtaxType, departmentSettings.DepartmentSurtaxThreshold, departmentSettings.DepartmentSurtaxRate);
                            // Find returns a tracked entity, so setting Processed on it below is
                            // written by the same SaveChangesAsync that adds the invoices.
                            var externalOrder = weighingsystemContext.ExternalOrders.Find(externalOrderGroup.Key);
                            if (externalOrder == null)
                            {
                                // This returns before SaveChangesAsync, so none of the invoices,
                                // order numbers or processed flags built for earlier groups in
                                // this request are saved.
                                return StatusCode(500, new ErrorResultView("Internal Error", $"External Order ID {externalOrderGroup.Key} does not exist, however, orders are found with the ExternalOrderID value of {externalOrderGroup.Key}"));
                            }
                            invoices.Add(CreateInvoice(invoiceRequest, externalOrderGroup, invoiceNumber.Value, refNumber.Value, externalOrderGroup.First().ExternalOrder, departmentSettings));

                            foreach (var order in externalOrderGroup)
                            {
                                order.InvoiceNumber = invoiceNumber.ToString();
                            }

                            invoiceNumber = GetNextInvoiceNumber(weighingsystemContext, invoiceNumber);
                            refNumber = GetNextRefNumber(weighingsystemContext, refNumber);

                            // Only record type "5" external orders with a client email get a
                            // notification; other external orders are still marked processed.
                            if (externalOrder.RecordType == "5" && !string.IsNullOrEmpty(externalOrder.ClientEmail))
                                emailMessages.Add(BuildNotificationEmail(externalOrder));

                            // The order is marked processed only after its invoice is built, and
                            // the change stays in memory until SaveChangesAsync.
                            externalOrder.Processed = ExternalOrderStatus.Processed;
                        }

                        break;
                }

                // All invoices, order updates and external order status changes are saved in one
                // SaveChangesAsync, so they are stored together or not at all.
                weighingsystemContext.Invoices.AddRange(invoices);
                await weighingsystemContext.SaveChangesAsync();

                // Emails go out only after SaveChangesAsync succeeds, so customers are notified only
                // about invoices that were stored.
                if (emailMessages.Count > 0)
                {
                    var tasks = new List<Task>();
                    var emailHelper = new EmailHelper();
                    // The sender display name comes from the authenticated account's
                    // location, or else from the API token's location; it may stay null if
                    // neither is found.
                    emailHelper.SetDisplayName(authRes.AuthedAccount?.Locations.FirstOrDefault(l => l.Id == locationId)?.Name ?? _ixdero.DbContext.IW8Locations.Find(authRes.ApplicationToken?.IW8LocationId)?.Name);
                    foreach (var email in emailMessages)
                    {
                        try
                        {
                            tasks.Add(emailHelper.SendEmailAsync(email));
                        }
                        catch { } // we don't want to hold up the reply with failed email.
                    };
                    // Email sends start inside the try, so a synchronous throw from
                    // SendEmailAsync is swallowed; a faulted send task is swallowed here
                    // too, so the stored invoices are still returned.
                    try
                    {
                        await Task.WhenAll(tasks);
                    }
                    catch { } // we don't want to hold up the reply with failed email.
                }

                var invoiceViews = new SearchResultsView<InvoiceView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = 1,
                        PageSize = invoices.Count(),
                        TotalResults = invoices.Count(),
                        RecordsReturned = invoices.Count()
                    },
                    Results = invoices.Select(invoice => new InvoiceView(invoice)).ToArray(),
                };
                // No location URI is given; the created invoices are returned in the body as one
                // page holding all of them.
                return Created(string.Empty, invoiceViews);
            }
        }
    }
}
