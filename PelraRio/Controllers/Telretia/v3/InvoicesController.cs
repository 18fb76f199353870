using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Extensions;
using PelraRio.Common.Models;
using PelraRio.Controllers.Telretia.v2;
using PelraRio.Controllers.Telretia.v3;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq.Expressions;

namespace PelraRio.Controllers.Telretia.v3;

[ApiController, Route("api/telretia/v3/{locationId}/[controller]")]
[Produces("application/json")]
[ApiExplorerSettings(GroupName = "Beta_V3")]
public partial class InvoicesController : ControllerBase
{
	readonly iW8Bundle _ixdero;
	readonly int _minSupportedVersion = 622080;

	public InvoicesController(iW8Bundle ixdero) => _ixdero = ixdero;

	// Left out of the build (see README): these three and SearchOrdersAsync call services the
	// iW8Bundle lacks (InvoiceSvc, ClientSvc, OrderSvc, Search); the fuller inline copies stand in
	// .GetList (GET ""), .GetById (GET {id}), .Create (POST) and .SearchOrders (GET SearchOrders).
#if INVOICES_V3_SERVICES
	[HttpGet]
	[ProducesResponseType(typeof(SearchResultsView<InvoiceSlimView>), 200)]
	[ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
	public async Task<IActionResult> GetInvoicesAsync([FromRoute] int locationId, [FromQuery] int page = 1, [FromQuery] int pageSize = 50, 
														[FromQuery] DateTime? createdStartDate = null, [FromQuery] DateTime? createdEndDate = null, 
														[FromQuery] DateTime? dueStartDate = null, [FromQuery] DateTime? dueEndDate = null, 
														[FromQuery] DateTime? invoicedStartDate = null, [FromQuery] DateTime? invoicedEndDate = null, 
														[FromQuery] int? clientId = null, [FromQuery] int? projectId = null, 
														[FromQuery] string? search = null, [FromQuery] string? orderDirection = null, [FromQuery] string? status = null,
														[FromQuery] bool? showDeleted = false)
	{
		// The extra true flag is passed here and in the patch endpoint but not in the single-get,
		// create or search endpoints.
		AuthResult authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

		IQueryable<InvoiceSlimView> invoices = _ixdero.InvoiceSvc
				.GetInvoices(locationId, authResult, createdStartDate, createdEndDate, dueStartDate, dueEndDate, invoicedStartDate, invoicedEndDate, token: search, clientId: clientId, projectId: projectId, planned: false, showDeleted: showDeleted.GetValueOrDefault())
				.Select(i => new InvoiceSlimView(i))
				.OrderWithDirection(orderDirection)
				.ByStatusSlim(status)
				;

		// Paging is applied after status filtering and ordering so page counts reflect the
		// filtered set.
		return Ok(SearchResultsView<InvoiceSlimView>.Create(invoices, page, pageSize));
	}

	[HttpGet("{id}")]
	[ProducesResponseType(typeof(SearchResultsView<InvoiceView>), 200)]
	[ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
	public async Task<IActionResult> GetInvoiceByIdAsync([FromRoute] int locationId, [FromRoute] int id)
	{
		// getting the entity, based on whether or not this user is allowed to see it
		AuthResult authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId);

		var invoice = _ixdero.InvoiceSvc.GetInvoiceById(locationId, authResult, id, false);

		if (invoice is null)
			throw new EntityNotFoundException(nameof(Invoices), "id", id);

		InvoiceView result = new InvoiceView(invoice);

		return Ok(result);
	}

	[HttpPost]
	[ProducesResponseType(typeof(SearchResultsView<InvoiceView>), 200)]
	[ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
	public async Task<IActionResult> OnPostInvoiceAsync([FromRoute] int locationId, [FromBody] PelraRio.APIModels.Request.v3.CreateInvoiceRequest invoiceRequest)
	{
		AuthResult authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId);

		// The parent company is created before the write context is opened, so it persists even if
		// invoice creation then fails.
		int? createdContactCode = await _ixdero.ClientSvc.CreateParentCompanyAsync(locationId, invoiceRequest.Client);

		InvoiceView? result;

		using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId, writable: true))
		{
			Invoices invoice = await _ixdero.InvoiceSvc.CreateInvoice(locationId, w8Ctx, authResult, invoiceRequest, createdContactCode ?? null);

			result = new InvoiceView(invoice);
		}

		return Ok(result);
	}
#endif
	[HttpPatch("{id}")]
	[ProducesResponseType(typeof(SearchResultsView<InvoiceView>), 200)]
	[ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
	public async Task<IActionResult> OnPatchInvoice([FromRoute] int locationId, [FromRoute] int id, [FromBody] PelraRio.APIModels.Request.v3.PatchInvoiceRequest patchRequest)
	{
		// Auth result will throw if required headers are missing.
		AuthResult authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId, true);

		InvoiceView? result = null;

		using (WeighingSystemContext w8Ctx = _ixdero.CreateW8Context(locationId, writable: false))
        {
			// The support check runs before any lookup, so an unsupported database fails here even
			// for ids that do not exist; a null support result lets the call proceed.
			if (TargetDBSupported(w8Ctx)?.IsSupported == false)
				throw new NotSupportedException("Target database does not support this version. Please use the `SupportCheck` endpoint for more details");

			// FindAsync looks up by key alone with no location or visibility filter, so access is
			// enforced only by the object permission check that follows.
			var invoice = await w8Ctx.Invoices.FindAsync(id);

			if (invoice is null)
				// I don't want to put the ID in the request - I think that violates REST principles - so I'll use the ID from the URL
				throw new EntityNotFoundException($"Unable to locate invoice by id {id}");

			// Edit rights are checked against the loaded entity rather than the id, so an invoice
			// outside the caller's permissions is rejected only after it has been read.
			if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.CanEdit, locationId))
				throw new InsufficientPermissionsException();

			// Null means leave unchanged, so an empty string still overwrites the remarks.
			if (patchRequest.Remarks != null)
				invoice.Remarks = patchRequest.Remarks;

			// For now we explicitly disallow portal account users from updating a due date
			if (patchRequest.DueDate.HasValue)
			{
				// This check sits after Remarks has been assigned, but the throw skips
				// SaveChangesAsync, so a portal request that sends a due date saves nothing,
				// remarks included.
				if (authResult.IsPortalAccount)
					throw new InsufficientPermissionsException("Portal accounts do not have permissions to update due dates");
				invoice.DueDate = patchRequest.DueDate;
			}

			// A caller-supplied RecordEdited is stored as given; only when it is absent is the
			// current UTC time used, and the stamp is set even when no other field changed.
			invoice.RecordEdited = patchRequest.RecordEdited ?? DateTime.UtcNow;

			await w8Ctx.SaveChangesAsync();

			result = new InvoiceView(invoice);
		}
		return Ok(result);

	}

#if INVOICES_V3_SERVICES
	// Free search for orders to link with invoice
	[HttpGet("SearchOrders")]
	[ProducesResponseType(typeof(SearchResultsView<InvoiceOrderView>), 200)]
	[ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
	public async Task<IActionResult> SearchOrdersAsync([FromRoute] int locationId, [FromQuery] int? departmentId, [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] string? invoiceNumber, [FromQuery] List<int>? entityIds)
	{
		AuthResult authResult = await _ixdero.AuthSvc.AuthorizeAsync(Request, locationId);
		IQueryable<SQL.Databases.WeighingSystem.Orders> result;
		// A non-empty id list takes precedence and the department, date and invoice number filters
		// are then ignored; an empty list falls through to the free search.
		if (entityIds != null && entityIds.Count > 0)
		{
			result = _ixdero.OrderSvc.GetBaseOrders(locationId, authResult)
					.Where(o => o.OrderId.In(entityIds));
		}
		else
		{
			result = _ixdero.Search.FindOrdersForInvoicesAsync(locationId, authResult, departmentId, fromDate, toDate, invoiceNumber);
		}
		// Page 1 with a size of int.MaxValue / 2 - 1 (1073741822) returns every match in one page;
		// the halving presumably keeps later size arithmetic from overflowing.
		return Ok(SearchResultsView<InvoiceOrderView>.Create(result, 1, int.MaxValue / 2 - 1));
	}
#endif
}
