/*
 * Returns one invoice for a location: it authorizes the request, rejects unsupported database
 * versions, loads the invoice with its client (and its project on newer schemas), checks view
 * permission on it, then attaches the orders sharing its invoice number that the session may see.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v3;

public partial class InvoicesController : ControllerBase
{
    [HttpGet("{id}")]
    public async Task<IActionResult> Get([FromRoute] int id, [FromRoute] int locationId)
    {
        // The result is reused below for the per-invoice permission check and the order filter.
        var authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);
        InvoiceView? view;

        using var db = _ixdero.CreateW8Context(locationId, true);

        // A null support result counts as supported; only an explicit false throws.
        if (TargetDBSupported(db)?.IsSupported == false)
            throw new NotSupportedException(
                "Target database does not support this version. Please use the `SupportCheck` endpoint for more details");

        IQueryable<Invoices> query = db
            .Invoices
            .AsNoTracking()
            .Include(invoice => invoice.Client);
        if (db.NumericDbVersion >= 616030)
            query = query.Include(invoice => invoice.Project);

        var invoice = await query
            .FirstOrDefaultAsync(invoice => invoice.Id == id);

        if (invoice == null)
            throw new EntityNotFoundException($"Unable to locate invoice by id {id}");
        // Not-found is checked before permission, so a missing invoice and a forbidden one raise
        // different exceptions.
        if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.View, locationId))
            throw new InsufficientPermissionsException("Session does not have sufficient permissions to complete this request");

        // Orders link by invoice number, not id. ToList runs synchronously while the context is
        // still open.
        view = new InvoiceView(invoice)
        {
            Orders = db.Orders
                .Where(order =>
                    order.InvoiceNumber == invoice.InvoiceNumber)
                .ApplyAuthFilters(authResult, locationId)
                .Select(order => new OrderSlimView(order))
                .ToList()
        };

        return Ok(view);
    }
}
