/*
 * Serves invoice data for one yard through a versioned JSON API. Each action authorizes the caller
 * for the yard from the route and opens its own yard database context. It answers 409 when the
 * support check on that database does not report IsSupported as true. Searches filter, sort and
 * page invoices, with portal accounts scoped to a single client. Single lookups add the invoice's
 * permitted orders. The payment-token action builds a token request from the invoice, the yard's
 * company and the department of an order that shares the invoice number.
 */
using System.Net;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.APIModels.Response.General;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Telretia.v2;

[ApiController]
[Route("api/scaleit/v2/{yardId}/[controller]")]
[Produces("application/json")]
[ApiExplorerSettings(GroupName = "General_V2")]
public partial class InvoicesController : ControllerBase
{
    private readonly iW8SettingsSecurityContext _iw8Ctx;
    private readonly TelretiaAuthorization _authSvc;

    private readonly int _lastSupportedVersion = 622080;

    private List<Common.BOExtensions.Managers.BulkAppSettingRequest> InvoiceRequiredSettings =
        new List<Common.BOExtensions.Managers.BulkAppSettingRequest>
    {
        new Common.BOExtensions.Managers.BulkAppSettingRequest("ExcludeFromMinimumTicketCharge",
            false),
        new Common.BOExtensions.Managers.BulkAppSettingRequest("UseDocumentLevelRounding", 0),
        new Common.BOExtensions.Managers.BulkAppSettingRequest("RoundUpDecimals", 2),
        new Common.BOExtensions.Managers.BulkAppSettingRequest("MinimumTicketCharge", 0),
    };

    /// <summary>
    /// The injected settings context serves both the authorization service and the direct yard
    /// lookup in GetScaleITPaymentToken.
    /// </summary>
    public InvoicesController(iW8SettingsSecurityContext ixdero)
    {
        _iw8Ctx = ixdero;
        _authSvc = new TelretiaAuthorization(ixdero);
    }

    /// <summary>
    /// Searches for invoices
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(SearchResultsView<InvoiceCollectionView>), (int)HttpStatusCode.OK)]
    [ProducesResponseType(typeof(SupportCheckView), (int)HttpStatusCode.Conflict)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
    public IActionResult GetInvoices([FromRoute] int yardId, [FromQuery] int page = 1, [FromQuery] int pageSize = 50,
        [FromQuery] DateTime? createdStartDate = null, [FromQuery] DateTime? createdEndDate = null,
        [FromQuery] DateTime? dueStartDate = null, [FromQuery] DateTime? dueEndDate = null,
        [FromQuery] DateTime? invoicedStartDate = null, [FromQuery] DateTime? invoicedEndDate = null,
        [FromQuery] int? clientId = null, [FromQuery] int? projectId = null, [FromQuery] string? search = null,
        [FromQuery] string? orderDirection = null, [FromQuery] string? status = null, [FromQuery] bool? showDeleted = false)
    {
        // The auth result is used twice further down: for the portal-account client scoping and in
        // ApplyAuthFilters.
        var authResult = _authSvc.Authorize(Request, yardId);
        SearchResultsView<InvoiceCollectionView> returnResults = null;

        // Each request opens and disposes its own context for the yard in the route, so no query
        // state is shared between calls.
        using (var _w8Context = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: true))
        {
            // The support check runs before any invoice query, so an unsupported database never
            // gets queried.
            var supportCheckResult = TargetDBSupported(_w8Context);
            if (supportCheckResult.IsSupported != true)
            {
                return Conflict(supportCheckResult);
            }

            IQueryable<Invoices> query = _w8Context.Invoices.Include(invoice => invoice.Client);
            // The Project navigation is joined only when the numeric database version is at least
            // 616030. The projectId filter below is gated the same way, so on lower versions that
            // parameter is silently ignored.
            if (_w8Context.NumericDbVersion >= 616030)
            {
                query = query.Include(invoice => invoice.Project);
            }

            // Both ends of each date range are inclusive. A bare date as the end bound compares as
            // midnight, so later records on that same day are excluded.
            if (createdStartDate != null)
            {
                query = query.Where(invoice => invoice.RecordCreated >= createdStartDate);
            }

            if (createdEndDate != null)
            {
                query = query.Where(invoice => invoice.RecordCreated <= createdEndDate);
            }

            if (invoicedStartDate != null)
            {
                query = query.Where(invoice => invoice.InvoiceDate >= invoicedStartDate);
            }

            if (invoicedEndDate != null)
            {
                query = query.Where(invoice => invoice.InvoiceDate <= invoicedEndDate);
            }

            if (dueStartDate != null)
            {
                query = query.Where(invoice => invoice.DueDate >= dueStartDate);
            }

            if (dueEndDate != null)
            {
                query = query.Where(invoice => invoice.DueDate <= dueEndDate);
            }

            if (clientId != null)
            {
                query = query.Where(invoice => invoice.ClientId == clientId);
            }

            if (projectId != null && _w8Context.NumericDbVersion >= 616030)
            {
                query = query.Where(invoice => invoice.ProjectId == projectId);
            }

            // showDeleted is nullable, and only an explicit false, which is the default, hides
            // deleted rows. Passing true or an empty value includes them.
            if (showDeleted == false)
            {
                query = query.Where(invoice => invoice.RecordDeleted == false);
            }

            if (!string.IsNullOrEmpty(status))
            {
                // Both sides are upper-cased, so the match ignores case, as in "paid" matching a
                // stored "Paid". It is still an exact match, not a substring match.
                status = status.ToUpper();
                query = query.Where(invoice => invoice.Status.ToUpper() == status);
            }

            if (!String.IsNullOrEmpty(search))
            {
                // A search term matches as a substring of either the client name or the project
                // name. An invoice with neither linked cannot match.
                search = search.ToUpper();
                query = query.Where(invoice =>
                    (invoice.Client != null && invoice.Client.Name.ToUpper().Contains(search)) ||
                    (invoice.Project != null && invoice.Project.Name.ToUpper().Contains(search)));
            }

            // A portal account sees only one client's invoices. The client ID comes from the first
            // UserSettings row, and CustomerPortalAccountID takes precedence over
            // CustomerPortalDriverID. If neither is set, the search is refused rather than
            // returned unscoped.
            if (authResult.IsPortalAccount)
            {
                var userSettings = ((IW8Users)authResult.AuthedAccount.Account)?.UserSettings.FirstOrDefault(); 
                
                if (userSettings?.CustomerPortalAccountID != null)
                {
                    query = query.Where(invoice => invoice.ClientId == userSettings.CustomerPortalAccountID);
                }
                else if (userSettings?.CustomerPortalDriverID != null)
                {
                    query = query.Where(invoice => invoice.ClientId == userSettings.CustomerPortalDriverID);
                }
                else
                {
                    return StatusCode((int)HttpStatusCode.Forbidden,
                        authResult.SanitizeWithError(403,
                            "Session does not have sufficient permissions to copmlete this request"));
                }
            }

            if (!String.IsNullOrEmpty(orderDirection))
            {
                orderDirection = orderDirection.ToUpper();
                if (orderDirection == "ASC")
                {
                    // Sorting happens in memory because InvoiceNumber is text and the order must
                    // be numeric: "10" follows "9" here, not "1". Any InvoiceNumber that is not a
                    // whole number in long range sorts as 0. The ToList loads every row
                    // that passed the filters so far, and the paging below then runs over that
                    // list.
                    query = query.ToList().OrderBy(invoice => long.TryParse(invoice.InvoiceNumber, out var number) ? number : 0).AsQueryable();
                }
                else if (orderDirection == "DESC")
                {
                    // This mirrors the ascending branch, so an InvoiceNumber such as "A-5" parses
                    // to 0 and lands after every positive number.
                    query = query.ToList().OrderByDescending(invoice => long.TryParse(invoice.InvoiceNumber, out var number) ? number : 0).AsQueryable();
                }
                else
                {
                    // Any other non-empty direction sorts by Id. With no direction at all, no
                    // ordering is applied, so which rows land on a given page is not fixed.
                    query = query.OrderBy(invoice => invoice.Id);
                }
            }

            // After an in-memory sort, the query is a plain enumerable wrapped by AsQueryable.
            // This call and everything after it, including the count and paging, then run over the
            // loaded list instead of the database.
            var results = query.AsNoTracking()
                .ApplyAuthFilters(authResult, yardId);

            // Pages are 1-based. For example, page 3 with pageSize 50 skips 100 rows and takes up
            // to 50. TotalResults counts every row that passed the filters, not only this page.
            returnResults = new()
            {
                MetaData = new()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = results.Count()
                },
                Results = results.Skip((page - 1) * pageSize).Take(pageSize)
                    .Select(invoice => new InvoiceCollectionView(invoice)).ToArray()
            };

            // This is the count actually on the page. For example, with 120 total results, page 3
            // of size 50 returns 20.
            returnResults.MetaData.RecordsReturned = returnResults.Results.Count();
        }

        return Ok(returnResults);
    }

    /// <summary>
    /// Gets an Invoice by ID
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(SearchResultsView<InvoiceView>), (int)HttpStatusCode.OK)]
    [ProducesResponseType(typeof(SupportCheckView), (int)HttpStatusCode.Conflict)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
    public IActionResult GetInvoiceById([FromRoute] int yardId, [FromRoute] int id)
    {
        var authResult = _authSvc.Authorize(Request, yardId);
        InvoiceView results = default;

        using (var _w8Context = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: true))
        {
            var supportCheckResult = TargetDBSupported(_w8Context);
            if (supportCheckResult.IsSupported != true)
            {
                return Conflict(supportCheckResult);
            }

            IQueryable<Invoices> query = _w8Context.Invoices.Include(invoice => invoice.Client);
            if (_w8Context.NumericDbVersion >= 616030)
            {
                query = query.Include(invoice => invoice.Project);
            }

            // The invoice is looked up by Id before any permission check. The permission check
            // then runs on the loaded entity itself.
            var invoice = query.FirstOrDefault(invoice => invoice.Id == id);

            if (invoice == null)
            {
                throw new EntityNotFoundException($"Unable to locate invoice by id {id}");
            }
            
            // Being able to locate the invoice is not enough. The session also needs SELECT
            // permission on this specific invoice in this yard.
            if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.SELECT, yardId))
            {
                throw new InsufficientPermissionsException("Session does not have sufficient permissions to complete this request");
            }

            // Orders are linked by matching InvoiceNumber text, not by a key. The auth filters
            // drop orders the caller may not see, and the invoice is still returned when none
            // remain.
            var authedOrders = _w8Context.Orders
                .Where(order => order.InvoiceNumber == invoice.InvoiceNumber)
                .ApplyAuthFilters(authResult, yardId)
                .Select(order => new OrderSlimView(order))
                .ToArray();
            
            results = new(invoice)
            {
                Orders = authedOrders.ToList()
            };
        }

        return Ok(results);
    }

    /// <summary>
    /// Gets a ScaleIT Payment Token for an invoice
    /// </summary>
    [HttpGet("{id}/PaymentToken")]
    [ProducesResponseType(typeof(InvoicePaymentTokenView), (int)HttpStatusCode.OK)]
    [ProducesResponseType(typeof(SupportCheckView), (int)HttpStatusCode.Conflict)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
    public IActionResult GetScaleITPaymentToken([FromRoute] int yardId, [FromRoute] int id)
    {
        AuthResult authResult = _authSvc.Authorize(Request, yardId);

        IW8Locations yard = null; 
        // The yard record comes from the settings context, not the yard database, and supplies the
        // company ID for the token request.
        yard = _iw8Ctx.IW8Locations.Find(new object[] { yardId });

        using (var _w8Context = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: true))
        {
            var supportCheckResult = TargetDBSupported(_w8Context);
            if (supportCheckResult.IsSupported != true)
            {
                return Conflict(supportCheckResult);
            }

            // No navigations are included because only the invoice's own scalar fields are used
            // below.
            var invoice = _w8Context.Invoices.AsNoTracking().FirstOrDefault(inv => inv.Id == id);
            if (invoice == null)
            {
                throw new EntityNotFoundException($"Invoice {id} does not exist");
            }
            
            if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.SELECT, yardId))
            {
                throw new InsufficientPermissionsException();
            }

            // The merchant comes from the department of the first order sharing the invoice
            // number. No ordering is applied, so with several orders the department picked depends
            // on database row order.
            var department = _w8Context.Orders.Include(order => order.Department).Where(order => order.InvoiceNumber == invoice.InvoiceNumber).AsNoTracking().Select(order => order.Department).FirstOrDefault();
            // This is reached both when no order carries the invoice number and when the first
            // such order has no department.
            if (department == null)
            {
                throw new EntityNotFoundException($"Unable to locate a department for invoice {id}");
            }
            
            // The token request leaves W8Token null. The amount is the invoice's total
            // InvoiceAmount, not a remaining balance.
            CreatePaymentTokenRequest request = new()
            {
                W8Token = null,
                IW8CompanyId = yard.CompanyId,
                IW8LocationId = yardId,
                MerchantId = department.TelreTiaPayMerchantID,
                InvoiceId = invoice.Id,
                ClientId = invoice.ClientId,
                Amount = invoice.InvoiceAmount,
            };

            return Ok(new InvoicePaymentTokenView(request));
        }
    }
}
