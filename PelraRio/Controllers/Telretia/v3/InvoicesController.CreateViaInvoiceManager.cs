/*
 * Creates invoices for a location from a POST request. It checks the caller's create access,
 * refuses the request if its single OrderId is already invoiced, and groups the request's orders
 * into invoices using that location's price calculation settings. Each resulting invoice is
 * created through InvoiceManager and then assigned to an invoicing period.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request.v3;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using PelraRio.APIModels.Specific;
using PelraRio.APIModels.Request.v1;
using Microsoft.AspNetCore.JsonPatch;
using PelraRio.Misc;
using PelraRio.APIModels.Request.v8;
using PelraRio.APIModels.Response.v3;
using PelraRio.APIModels.Response.v8;
using PelraRio.Common.Utilities;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Authorization;

namespace PelraRio.Controllers.Telretia.v3;

[ApiController]
[Route("api/telretia/v3/{locationId}/[controller]")]
[Produces("application/json")]
[ApiExplorerSettings(GroupName = "Beta_V3")]
public partial class InvoicesController : ControllerBase
{
    /// <summary>
    /// Create a new invoice
    /// </summary>
    /// <exception cref="IncorrectParameterException"></exception>
    [HttpPost]
    public async Task<IActionResult> CreateInvoice(int locationId, [FromBody] CreateInvoiceRequest invoiceRequest)
    {
        // The UserId from this result is recorded on each invoice created below.
        AuthResult currentUser = await SecurityUtil.GetInstance(this.HttpContext)
            .CanAccess(Access.CREATE, Module.INVOICE, locationId: locationId);

        using WeighingSystemContext context = new();

        //If an order is inluded, check if it is already invoiced
        if (invoiceRequest.OrderId != null)
        {
            // The cast is safe because the null check above guarantees a value.
            bool isInvoiced = await InvoiceManager.IsOrderInvoiced((long)invoiceRequest.OrderId);
            // Throwing here stops the request before settings are loaded or any invoice is
            // written.
            if (isInvoiced) throw new IncorrectParameterException("order_already_invoiced");
        }


        // Settings are loaded for the locationId route value, so pricing follows the location the
        // invoice is created for.
        PriceCalculationSettings calcSettings = await PriceCalculationSettings.GetInstance(locationId);
        // A null Orders list is replaced by an empty list, so the grouping call never receives
        // null.
        List<Invoices> newInvoices = calcSettings.GroupCalculatableEventsIntoInvoices((List<Orders>?)invoiceRequest.Orders ?? new(), RoundingSetting.All);

        foreach (Invoices entry in newInvoices)
        {
            // Creation comes before period assignment because the assignment uses entry.Id.
            await InvoiceManager.CreateInvoice(context, entry, currentUser.UserId);
            InvoicingPeriodManager.AssignInvoiceToInvoicingPeriod(entry.Id);
        }

        // The response has no body, so the ids of the created invoices are not returned to the
        // caller.
        return NoContent();
    }
}
