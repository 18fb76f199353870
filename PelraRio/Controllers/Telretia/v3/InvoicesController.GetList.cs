using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization.Filters;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Telretia.v3;

/// <summary>
/// Controller for Invoice Endpoints
/// </summary>
public partial class InvoicesController : ControllerBase
{
    /// <summary>
    /// Gets all invoices
    /// </summary>
    /// <remarks>
    /// This endpoint returns all invoices. By default, invoices are returned in descending order by Invoice Number. Further ordering, 
    /// as well as a number of filters are available via the available parameters
    /// </remarks>
    /// <param name="locationId">The Location ID associated with the requested operation</param>
    /// <param name="page">The results page number you wish to return</param>
    /// <param name="pageSize">The number of records to include per results page</param>
    /// <param name="orderDirection">The direction in which to order the invoices by invoice number. By default, invoices are returned in descending order by Invoice Number if this is not specified. Valid values are either "ASC" or "DESC", with anything else returning the default</param>
    /// <param name="showDeleted">A boolean to state whether or not you wish to return deleted invoices. By default, deleted invoices are omitted from the results.</param>
    /// <param name="createdStartDate">If specified, returns invoices created on or after a given date</param>
    /// <param name="createdEndDate">If specified, returns invoices created on or before a given date</param>
    /// <param name="invoicedStartDate">If specified, returns invoices invoiced on or after a given date</param>
    /// <param name="invoicedEndDate">If specified, returns invoices invoiced on or before a given date</param>
    /// <param name="dueStartDate">If specified, returns invoices due on or after a given date</param>
    /// <param name="dueEndDate">If specified, returns invoices due on or before a given date</param>
    /// <param name="clientId">If specified, returns invoices with a specific CLient ID assigned</param>
    /// <param name="projectId">If specified, returns invoices with a specific Project ID assigned</param>
    /// <param name="status">If specified, returns invoices with the provided status (ie Open, In Progress, etc.)</param>
    /// <param name="search">If specified, searches in the results for a specific term and returns all results containing that item (not case-sensitive)</param>
    /// <response code="200"></response>
    /// <response code="500"></response>
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<InvoiceSlimView>), 200)]
    [W8ModuleAuthorize(W8Module.Invoicing, W8Permission.Read)]
    public async Task<IActionResult> Get(
        int locationId,
        int page = 1,
        int pageSize = 10,
        string? orderDirection = "DESC",
        bool? showDeleted = false,
        DateTime? createdStartDate = null,
        DateTime? createdEndDate = null,
        DateTime? invoicedStartDate = null,
        DateTime? invoicedEndDate = null,
        DateTime? dueStartDate = null,
        DateTime? dueEndDate = null,
        int? clientId = null,
        int? projectId = null,
        string? status = null,
        string? search = null)
    {
        var authUser = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);
        SearchResultsView<InvoiceSlimView>? resultsView = null;

        using (var w8Context = _ixdero.CreateW8Context(locationId, true))
        {
            // CheckSupport
            if (this.TargetDBSupported(w8Context)?.IsSupported == false)
            {
                // Thrown before any query is built, so an unsupported database never reaches the
                // filters below.
                throw new NotSupportedException("Target database does not support this version. Please use the `SupportCheck` endpoint for more details");
            }

            IQueryable<Invoices> invoices = w8Context.Invoices
                .Include(invoice => invoice.Client);

            if (authUser.IsPortalAccount)
            {
                // CheckAccess
                var accountSettings = ((SQL.Databases.iW8SettingsSecurity.IW8Users)authUser.AuthedAccount.Account).UserSettings.FirstOrDefault();
                // A portal account tied to a customer is locked to that client's invoices. The
                // clientId parameter is cleared so a caller cannot widen or change the scope
                // through it.
                if (accountSettings.CustomerPortalAccountID is not null)
                {
                    clientId = null;
                    invoices = invoices.Where(invoice => invoice.ClientId == accountSettings.CustomerPortalAccountID);
                }
                else if (accountSettings.CustomerPortalDriverID is not null)
                {
                    // A driver-linked portal account is matched on ClientId using the driver ID,
                    // and a supplied clientId still narrows the results further.
                    invoices = invoices.Where(invoice => invoice.ClientId == accountSettings.CustomerPortalDriverID);
                }
                else
                {
                    // A portal account with neither link set is refused outright rather than shown
                    // every invoice.
                    throw new InsufficientPermissionsException();
                }
            }

            // The Project navigation only exists from this database version on, so it is included
            // only then, and the project filter below uses the same check.
            if (w8Context.NumericDbVersion >= 616030)
            {
                invoices = invoices.Include(invoice => invoice.Project);
            }

            // Apply Filters
            if (createdStartDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.RecordCreated >= createdStartDate);
            }

            if (createdEndDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.RecordCreated <= createdEndDate);
            }

            if (invoicedStartDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.InvoiceDate >= invoicedStartDate);
            }

            if (invoicedEndDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.InvoiceDate <= invoicedEndDate);
            }

            if (dueStartDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.DueDate >= dueStartDate);
            }

            if (dueEndDate.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.DueDate <= dueEndDate);
            }

            if (clientId.HasValue)
            {
                invoices = invoices.Where(invoice => invoice.ClientId == clientId);
            }

            // On older databases a supplied projectId is ignored silently rather than rejected.
            if (projectId.HasValue && w8Context.NumericDbVersion >= 616030)
            {
                invoices = invoices.Where(invoice => invoice.ProjectId == projectId);
            }

            // By default, we once again omit deleted objects 
            if (showDeleted == false)
            {
                invoices = invoices.Where(invoice => invoice.RecordDeleted == false);
            }

            if (string.IsNullOrEmpty(status) is false)
            {
                // Both sides are upper-cased so the status match ignores case, e.g. "open" matches
                // "Open".
                status = status.ToUpper();
                invoices = invoices.Where(invoice => invoice.Status.ToUpper() == status);
            }

            if (string.IsNullOrEmpty(search) is false)
            {
                search = search.ToUpper();
                // The client and project checks guard against missing links. The invoice number is
                // compared without upper-casing, so letters in it only match when the stored text
                // is already upper case.
                invoices = invoices.Where(invoice => invoice.Client != null && invoice.Client.Name.ToUpper().Contains(search) ||
                                                     invoice.Project != null && invoice.Project.Name.ToUpper().Contains(search) ||
                                                     invoice.InvoiceNumber.Contains(search));
            }

            if (string.IsNullOrEmpty(orderDirection) is false)
            {

                orderDirection = orderDirection.ToUpper();
                if (orderDirection == "ASC")
                {
                    // ASC and DESC both materialise every filtered row with ToList() before
                    // sorting, because the invoice number is stored as text and long.TryParse gives
                    // numeric order, e.g. "9" before "10", which a string sort would reverse. A
                    // non-numeric or empty invoice number sorts as 0.
                    invoices = invoices.ToList().OrderBy(invoice => long.TryParse(invoice.InvoiceNumber, out var number) ? number : 0).AsQueryable();
                }
                else if (orderDirection == "DESC")
                {
                    invoices = invoices.ToList().OrderByDescending(invoice => long.TryParse(invoice.InvoiceNumber, out var number) ? number : 0).AsQueryable();
                }
                else
                {
                    // Any other non-empty direction is ordered by Id in the database instead. An
                    // empty or null direction adds no ordering at all, so page contents then
                    // follow whatever order the database returns.
                    invoices = invoices.OrderBy(invoice => invoice.Id);
                }
            }

            // Applied after sorting, so on the ASC and DESC paths these filters run in memory over
            // the already loaded list, not in SQL.
            invoices = invoices.ApplyAuthFilters(authUser, locationId);

            resultsView = new SearchResultsView<InvoiceSlimView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = invoices.Count()
                },
                Results = invoices
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .Select(invoice => new InvoiceSlimView(invoice))
                    .ToArray()
            };

            // Can be less than pageSize on the last page, and 0 when the page lies past the end.
            resultsView.MetaData.RecordsReturned = resultsView.Results.Count();
        }

        return Ok(resultsView);
    }
}
