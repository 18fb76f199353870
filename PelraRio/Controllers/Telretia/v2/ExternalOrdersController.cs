/*
 * Serves a per-yard REST API for external orders, which act as quotes when RecordType is "5". It
 * lists orders with filters and paging, reads one order or its invoice, and creates, replaces,
 * JSON-patches and deletes orders. It also edits the service-product lines attached to an order
 * and reports whether a location's weighing-system database supports the quotes module. Each
 * action authorizes the request for the yard, opens a yard-specific weighing-system context, saves
 * through the SaveChanges overload that takes the auth result, and returns an ExternalOrderView
 * built from the tracked entity. Failures are raised as typed exceptions, and quote creation or
 * status changes send HTML notification emails after the save.
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PelraRio.Common;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using SendGrid;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Net;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using Path = System.IO.Path;
using PelraRio.APIModels.Response.General;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// Every route carries yardId. It picks the location whose database context is opened and is
    /// passed to authorization, so one controller serves all yards.
    /// </summary>
    [Route("api/telretia/v2/{yardId}/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    public class ExternalOrdersController : ControllerBase
    {
        /// <summary>
        /// Built in the constructor from the settings context rather than injected; each action
        /// calls it before touching yard data.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;
        /// <summary>
        /// Settings and security context. It is used to build yard contexts and, in the support
        /// check, to look up the location record and its connection string.
        /// </summary>
        private readonly iW8SettingsSecurityContext _ixdero;


        /// <summary>
        /// Only the settings context is injected; the authorization service and every
        /// weighing-system context are derived from it.
        /// </summary>
        public ExternalOrdersController(iW8SettingsSecurityContext ixdero)
        {
            _authSvc = new TelretiaAuthorization(ixdero);
            _ixdero = ixdero;
        }

        /// <summary>
        /// Filters are combined with AND and each is added only when its parameter is given. The
        /// query stays an IQueryable until Count and ToArray, so filtering, paging and projection
        /// run in the database.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<ExternalOrderView>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        public async Task<IActionResult> GetExternalOrdersAsync([FromRoute] int yardId,
            [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null,
            [FromQuery] ExternalOrderStatus[]? status = null, [FromQuery] string? vehicleRegNo = null,
            [FromQuery] string? search = null, [FromQuery] bool showDeleted = false, [FromQuery] string? groupOrderNo = null, [FromQuery] string? recordType = null,
            [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // The AuthResult is kept because it is needed again below to restrict the query to
            // what the session may see.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Read);
            SearchResultsView<ExternalOrderView> ordersResult = null;
            // The read endpoints here open the context with true; the write endpoints that use
            // ContextBuilder pass false.
            using (var ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, true))
            {
                // Descending OrderNo is applied before any filter so pages come back in a fixed
                // order. Service lines and their products are included because ExternalOrderView
                // is built from them.
                IQueryable<ExternalOrders> baseQ = ctx.ExternalOrders.Include(exOrder => exOrder.ProjectsTransportProducts)
                                              .ThenInclude(svcProduct => svcProduct.Product)
                                              .OrderByDescending(exOrder => exOrder.OrderNo);

                #region Apply Search Filter

                // Only Apply Filters if they have been specified

                if(startDate != null)
                    baseQ = baseQ.Where(opt => opt.RecordCreated>= startDate);

                // Both date bounds compare RecordCreated inclusively. An endDate given without a
                // time binds to midnight at the start of that day, so orders created later that
                // day fall outside.
                if(endDate != null) 
                    baseQ = baseQ.Where(opt => opt.RecordCreated <= endDate);

                // An empty status array counts as no filter rather than matching nothing;
                // otherwise the order's Processed value must be one of the given statuses.
                if (!CollectionHelper.IsNullOrEmpty(status))
                    baseQ = baseQ.Where(opt => status!.Contains(opt.Processed));

                // RecordType is matched exactly, for example "5" for quotes as used by the create
                // and update paths.
                if (!string.IsNullOrEmpty(recordType))
                    baseQ = baseQ.Where(exOrder => exOrder.RecordType == recordType);

                // Case-insensitive exact match against either the outbound or the return
                // registration, so a vehicle finds orders where it appears in either role.
                if (!string.IsNullOrEmpty(vehicleRegNo))
                    baseQ = baseQ.Where(opt => opt.VehicleRegNo.ToUpper() == vehicleRegNo.ToUpper() || opt.ReturnVehicleRegNo.ToUpper() == vehicleRegNo.ToUpper());

                if (!string.IsNullOrEmpty(groupOrderNo))
                {
                    // Upper-casing the parameter once here leaves only the column side to be
                    // converted in the query.
                    groupOrderNo = groupOrderNo.ToUpper();
                    baseQ = baseQ.Where(exOrder => exOrder.GroupOrderNo.ToUpper() == groupOrderNo);
                }

                // The search text is lower-cased once and matched as a substring over
                // registration, client, product, driver and order number. ProjectId and ClientId
                // are matched as text, so "12" matches client 512 or project 1203.
                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToLower();
                    baseQ = baseQ.Where(m => m.VehicleRegNo.ToLower().Contains(search) ||
                                             m.ClientName.ToLower().Contains(search) ||
                                             m.ProductName.ToLower().Contains(search) ||
                                             m.DriverName.ToLower().Contains(search) ||
                                             m.OrderNo.ToLower().Contains(search) ||
                                             m.ProjectId.ToString().Contains(search) ||
                                             m.ClientId.ToString().Contains(search) ||
                                             m.ProductName.ToLower().Contains(search));
                }


                // The test is != true rather than == false, so rows whose RecordDeleted is null
                // count as not deleted.
                if (!showDeleted)
                    baseQ = baseQ.Where(opt => opt.RecordDeleted != true);


                #endregion


                // Applied after the user filters and before counting, so TotalResults and the page
                // contents both reflect whatever restriction the auth result imposes.
                baseQ = baseQ.ApplyAuthFilters(authResult, yardId);

                // TotalResults counts all matching rows before paging. The page then skips
                // (page-1)*pageSize rows: page 3 with pageSize 50 skips 100 and takes up to 50.
                ordersResult = new()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = baseQ.Count()
                    },
                    Results = baseQ.Skip((page-1)*pageSize).Take(pageSize).Select(exOrder => new ExternalOrderView(exOrder)).ToArray()
                };


                // RecordsReturned is below pageSize on the last page and 0 when page runs past the
                // end.
                ordersResult.MetaData.RecordsReturned = ordersResult.Results.Length;
            }

            return Ok(ordersResult);
        }


        /// <summary>
        /// The row is loaded first and then checked with object-level permission. Table-level Read
        /// on ExternalOrders does not by itself decide access to this particular order.
        /// </summary>
        [HttpGet("{externalOrderId}")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        public async Task<IActionResult> GetExtneralOrderAsync([FromRoute] int yardId, [FromRoute] int externalOrderId)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Read);
            ExternalOrderView? externalOrderView = null;

            using(var ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, true))
            {
                var externalOrder = await ctx.ExternalOrders.Include(exOrder => exOrder.ProjectsTransportProducts)
                                                            .ThenInclude(svcProduct => svcProduct.Product)
                                                            .FirstOrDefaultAsync(exOrder => exOrder.Id == externalOrderId);

                // The not-found check runs before the permission check, so a missing id yields
                // NotFound whatever the session's rights.
                if(externalOrder == null)
                    throw new EntityNotFoundException($"ExternalOrderId {externalOrderId} does not exist");

                if (!authResult.HasObjectPermission(externalOrder, AuthTablePermissions.Read, yardId))
                    throw new InsufficientPermissionsException("Session does not have access to the requested resource");

                externalOrderView = new(externalOrder);
            }

            return Ok(externalOrderView);

        }
        [HttpGet("{externalOrderId}/Invoice")]
        [ProducesResponseType(typeof(InvoiceView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        public async Task<IActionResult> GetExternalOrderInvoiceAsync([FromRoute] int yardId, [FromRoute] int externalOrderId)
        {
            // Authorizes against the Invoices table rather than ExternalOrders, so read access to
            // the order alone is not enough.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(Invoices), AuthTablePermissions.Read);
            InvoiceView? invoiceView = null;

            using (var ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, true))
            {
                // Soft-deleted invoices are ignored. SingleOrDefaultAsync returns null when no
                // live invoice references the order and throws if more than one does.
                var invoice = await ctx.Invoices.Where(invoice => invoice.ExternalOrderId == externalOrderId 
                                                                    && invoice.RecordDeleted != true).SingleOrDefaultAsync();

                if(invoice == null)
                    throw new EntityNotFoundException($"Unable to locate existing invoice for External Order {externalOrderId}");


                if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.Read, yardId))
                    throw new InsufficientPermissionsException();

                invoiceView = new(invoice);
            }

            return Ok(invoiceView);
        }

        [HttpPost]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.Created)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> CreateExternalOrderAsync([FromRoute] int yardId, [FromBody] ModifyExternalOrderRequest newOrderRequest)
        {
            // Authorization runs before model validation, so an unauthorized caller gets the auth
            // error even with an invalid body.
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Insert);

            if (!ModelState.IsValid)
                throw new InvalidInputException(ModelState);


            using(var w8Ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
            {
                // The entity is filled from the request with the yard context passed in; it
                // becomes tracked only at the Add below.
                var newExOrder = new ExternalOrders()
                    .CreateFromRequest(newOrderRequest, w8Ctx);

                w8Ctx.ExternalOrders.Add(newExOrder);
                // The new Id exists only after this save, which is why the returned view comes
                // from a fresh query rather than from newExOrder.
                w8Ctx.SaveChanges(authResult, yardId);

                // Re-read with Product and the service lines with their products so the returned
                // view has its navigation data.
                var newExOrderView = w8Ctx.ExternalOrders.Include(exOrder => exOrder.Product).Include(exOrder => exOrder.ProjectsTransportProducts)
                                                                .ThenInclude(transport => transport.Product)
                                                                .FirstOrDefault(exOrder => exOrder.Id == newExOrder.Id);
                var view = new ExternalOrderView(newExOrderView);

                // Departments are notified only for quotes (RecordType "5") created by a portal
                // account. The send is awaited after SaveChanges has already run, so an exception
                // while sending reaches the caller after the insert.
                if (newOrderRequest.RecordType == "5" && authResult.IsPortalAccount)
                    await EmailDeptNewQuoteAsync(w8Ctx, view);

                // Responds 201 with an empty location value and the created view as body.
                return Created(string.Empty, view);
            }

        }

        [HttpPut("{externalOrderId}")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> UpdateExternalOrderAsync([FromRoute] int yardId, [FromRoute] int externalOrderId,
            [FromBody] ModifyExternalOrderRequest modifyRequest)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Update);


            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
            {

                // The service lines are included so UpdateAllFields works on the existing
                // collection; unlike the GET paths, their Product is not included.
                var existingExternalOrder = w8Ctx.ExternalOrders
                    .Include(exOrder => exOrder.ProjectsTransportProducts)
                    .FirstOrDefault(exOrder => exOrder.Id == externalOrderId);

                if(existingExternalOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");


                // Captured before UpdateAllFields overwrites it; the comparison after saving
                // depends on this old value to detect a status change.
                var oldStatus = existingExternalOrder.Processed;
                existingExternalOrder.UpdateAllFields(modifyRequest, w8Ctx);
                // Validation runs on the updated entity before SaveChanges, so an exception here
                // means this request writes nothing.
                existingExternalOrder.Validate(w8Ctx);

                w8Ctx.SaveChanges(authResult, yardId);

                var exOrderView = new ExternalOrderView(existingExternalOrder);

                // The client is emailed only for quotes that have a client email and whose
                // Processed status differs from before; edits to other fields send nothing.
                if(exOrderView.RecordType == "5" && !string.IsNullOrEmpty(exOrderView.ClientEmail))
                {
                    // The sender display name is the authenticated account's location whose Id
                    // equals yardId. It is null when the account lists no such location.
                    if(oldStatus != exOrderView.Processed)
                        await EmailClientStatusChangeAsync(w8Ctx, exOrderView, oldStatus, authResult.AuthedAccount.Locations.FirstOrDefault(loc => loc.Id == yardId)?.Name);
                }
                return Ok(exOrderView);
            }


        }



        /// <summary>
        /// Applies a JSON Patch document to the order entity. Find is used without Include here,
        /// unlike the PUT path.
        /// </summary>
        [HttpPatch("{externalOrderId}")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> PatchExternalOrderAsync([FromRoute] int yardId,
            [FromRoute] int externalOrderId, [FromBody] JsonPatchDocument patchDoc)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Update);
            ExternalOrderView? exOrderView = null;

            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
            {
                var existingExternalOrder = w8Ctx.ExternalOrders.Find(externalOrderId);

                if (existingExternalOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");


                // Patch runs before Validate, so patched values are checked before SaveChanges.
                existingExternalOrder.Patch(patchDoc);
                existingExternalOrder.Validate(w8Ctx);

                w8Ctx.SaveChanges(authResult, yardId);
                exOrderView = new(existingExternalOrder);
            }

            return Ok(exOrderView);
        }

        /// <summary>
        /// Requires Delete permission. The entity's own Delete method decides how removal is
        /// recorded; the list endpoint hides rows with RecordDeleted set unless showDeleted is
        /// true.
        /// </summary>
        [HttpDelete("{externalOrderId}")]
        [ProducesResponseType((int)HttpStatusCode.NoContent)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> DeleteExternalOrderAsync([FromRoute] int yardId,
            [FromRoute] int externalOrderId)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId, typeof(ExternalOrders), AuthTablePermissions.Delete);


            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
            {
                var exOrder = w8Ctx.ExternalOrders.Find(externalOrderId);
                if (exOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");


                exOrder.Delete();
                w8Ctx.SaveChanges(authResult, yardId);


                // Returns 204 with no body; the deleted order is not returned.
                return NoContent();
            }
        }

        /// <summary>
        /// Adds a service-product line to an order. Authorization uses the overload that takes only
        /// the request and yard, with no table type or permission.
        /// </summary>
        [HttpPost("{externalOrderId}/ServiceProducts")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.Created)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> AddServiceProductAsync([FromRoute] int yardId, [FromRoute] int externalOrderId,
            [FromBody] ExternalOrderServiceProduct requestDetails)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId);
            ExternalOrderView? view = null;

            using(var w8Ctx = ContextBuilder.CreateW8Context(yardId, _ixdero, false))
            {
                var existingExternalOrder = w8Ctx.ExternalOrders
                    .Include(exOrder => exOrder.ProjectsTransportProducts)
                    .FirstOrDefault(exOrder => exOrder.Id == externalOrderId);

                if (existingExternalOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");

                // The line is added through the entity, then the whole order is validated before
                // saving.
                existingExternalOrder.AddServiceProduct(requestDetails);
                existingExternalOrder.Validate(w8Ctx);

                w8Ctx.SaveChanges(authResult, yardId);

                // The view is built from the tracked entity after the save, so it includes the
                // added line.
                view = new(existingExternalOrder);
            }

            return Created(string.Empty, view);
        }

        /// <summary>
        /// Shares the name AddServiceProductAsync with the POST action, but this is the PUT for one
        /// existing line and it returns 200.
        /// </summary>
        [HttpPut("{externalOrderId}/ServiceProducts/{serviceLineId}")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.Created)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public async Task<IActionResult> AddServiceProductAsync([FromRoute] int yardId, [FromRoute] int externalOrderId,
            [FromRoute] int serviceLineId, [FromBody] ExternalOrderServiceProduct requestDetails)
        {
            AuthResult authResult = await _authSvc.AuthorizeAsync(Request, yardId);
            ExternalOrderView? view = null;

            // The route id overwrites any Id in the body, so the line updated is the one named in
            // the URL.
            requestDetails.Id = serviceLineId;

            // Opens the yard context through DBAccess.GetContext instead of ContextBuilder.
            using (var w8Ctx = new DBAccess(_ixdero).GetContext(yardId))
            {
                var existingExternalOrder = w8Ctx.ExternalOrders
                    .Include(exOrder => exOrder.ProjectsTransportProducts)
                    .FirstOrDefault(exOrder => exOrder.Id == externalOrderId);

                if (existingExternalOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");

                existingExternalOrder.UpdateServiceProduct(requestDetails);

                w8Ctx.SaveChanges(authResult, yardId);

                view = new(existingExternalOrder);
            }

            return Ok(view);
        }

        /// <summary>
        /// Synchronous action that uses Authorize rather than AuthorizeAsync and returns the
        /// remaining order with 200.
        /// </summary>
        [HttpDelete("{externalOrderId}/ServiceProducts/{serviceLineId}")]
        [ProducesResponseType(typeof(ExternalOrderView), (int)HttpStatusCode.Created)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public IActionResult DeleteServiceProduct([FromRoute] int yardId, [FromRoute] int externalOrderId,
            [FromRoute] int serviceLineId)
        {
            AuthResult authResult = _authSvc.Authorize(Request, yardId);
            ExternalOrderView? view = null;

            using (var w8Ctx = new DBAccess(_ixdero).GetContext(yardId))
            {
                var existingExternalOrder = w8Ctx.ExternalOrders
                    .Include(exOrder => exOrder.ProjectsTransportProducts)
                    .FirstOrDefault(exOrder => exOrder.Id == externalOrderId);

                if (existingExternalOrder == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");

                // Searches only the lines loaded with this order, so a line id belonging to
                // another order gives NotFound.
                var toRemove = existingExternalOrder.ProjectsTransportProducts.FirstOrDefault(itm => itm.Id == serviceLineId);

                if (toRemove == null)
                    throw new EntityNotFoundException($"Unable to locate external order by id {externalOrderId}");

                // The line leaves the order by removal from the tracked collection, and the order
                // is then revalidated without it.
                existingExternalOrder.ProjectsTransportProducts.Remove(toRemove);
                existingExternalOrder.Validate(w8Ctx);

                w8Ctx.SaveChanges(authResult, yardId);

                view = new(existingExternalOrder);
            }

            return Ok(view);
        }

        /// <summary>
        /// Reports whether the yard's weighing-system database is new enough for the quotes module.
        /// It reads the location from the settings context and queries its version through that
        /// location's connection string.
        /// </summary>
        [HttpGet("Quotes/SupportCheck")]
        [ProducesResponseType(typeof(SupportCheckView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.NotFound)]
        public IActionResult QuoteSuportCheck([FromRoute] int yardId)
        {
            var location = _ixdero.IW8Locations.Find(yardId);

            // NotFound when yardId has no location row.
            if(location == null)
                throw new EntityNotFoundException("Requested location does not exist");

            DBAccess accessSvc = new DBAccess(_ixdero);

            var result = new SupportCheckView()
            {
                ModuleName = "Quotes/Pre-Order",
                RequiredVersion = "6.22.07",
                LocationVersion = accessSvc.GetDbVersion(location.ConnString)
            };


            // The version is flattened by dropping dots and right-padding to six digits: "6.22.07"
            // becomes "622070" and "6.21.5" becomes "621500". int.Parse throws if any non-digit
            // remains after the dots are removed.
            var formattedVersion = int.Parse(result.LocationVersion.Replace(".", "").PadRight(6, '0'));

            // 622070 is RequiredVersion flattened the same way, so "6.22.07" itself is accepted
            // and "6.21.5" (621500) is not.
            if (formattedVersion >= 622070)
            {
                result.ModuleState = ModuleState.Available;
                result.IsSupported = true;
            }
            else
            {
                result.ModuleState = ModuleState.Disabled;
                result.IsSupported = false;
                result.Message = "Location Weighing System version does not support this feature. Please update the target location to use this feature";
            }

            return Ok(result);
        }
        /// <summary>
        /// Sends the client one HTML email naming the old and new status. It repeats the
        /// empty-email check, so it returns without sending when the order has no client email.
        /// </summary>
        private async Task EmailClientStatusChangeAsync(WeighingSystemContext w8Ctx, ExternalOrderView exOrder, ExternalOrderStatus oldStatus, string? locationName = null)
        {
            if (string.IsNullOrEmpty(exOrder.ClientEmail))
                return;

            var emailMsg = new EmailMessage()
            {
                SendTo = new List<EmailAddress> { new EmailAddress(exOrder.ClientEmail, exOrder.ClientName) },
                Subject = $"Quote Request #" + exOrder.OrderNo,
                Body = $"<html><body>" +
                    $"Hi " + exOrder.ClientName + ", <br>" +
                    $"<p>Your quote request status has been updated from <strong>{oldStatus}</strong> to <strong>{exOrder.Processed}</strong></p>" +
                    $"<p>You can view the quote by clicking <a href='https://portal.example/#/home/quotes/{exOrder.Id}'>here</a> or by logging into https://portal.example and navigating to 'Quotes/Pre-Order'</p>" +
                    $"</body></html>",
                IsHTML = true
            };


            EmailHelper emailSvc = new EmailHelper();

            // When no location name is known, the helper's display name is left as it is.
            if(!string.IsNullOrEmpty(locationName))
                emailSvc.SetDisplayName(locationName);

            await emailSvc.SendEmailAsync(emailMsg);

            return;
        }

        /// <summary>
        /// Notifies every non-deleted department flagged for email notifications about a new quote,
        /// in one message addressed to all of them.
        /// </summary>
        private async Task EmailDeptNewQuoteAsync(WeighingSystemContext w8Ctx, ExternalOrderView exOrder)
        {
            // Only name and email are projected, so the department entities themselves are not
            // loaded.
            var notifyEmails = w8Ctx.Departments.Where(department => department.RecordDeleted != true &&
                                                                     department.UseEmailForNotifications == true)
                                                .Select(department => new
                                                {
                                                    name = department.Name,
                                                    email = department.Email
                                                }).ToList();

            //If none of the departments are set to recieve notifications then
            // we shouldnt send anything
            if (!notifyEmails.HasValues())
                return;

            // Recipients start empty and are filled from the department list below.
            var notificationEmail = new EmailMessage
            {
                SendTo = new List<EmailAddress>(),
                Subject = $"ixdeRo - New Quote #" + exOrder.OrderNo,
                Body = $"<html><body>" +
                      $"You have received a new quote request from <strong>{exOrder.ClientName}</strong> for {exOrder.ProductName}!<br/>" +
                      $"<p>You can view the quote by clicking <a href='https://portal.example/#/home/quotes/{exOrder.Id}'>here</a> or by logging into https://portal.example and navigating to 'Quotes/Pre-Order'</p>" +
                      "</body></html>",
                IsHTML = true
            };

            // Each department becomes one recipient with its name as display name; departments
            // sharing an address appear once per department.
            notifyEmails.ForEach(email =>
            {
                notificationEmail.SendTo.Add(new EmailAddress(email.email, email.name));
            });


            EmailHelper emailSvc = new EmailHelper();
            await emailSvc.SendEmailAsync(notificationEmail);
        }

        /// <summary>
        /// Uses the same recipient selection as EmailDeptNewQuoteAsync, but the message says an
        /// existing quote was modified.
        /// </summary>
        private async Task EmailDeptQuoteChangeAsync(WeighingSystemContext w8Ctx, ExternalOrderView exOrder)
        {
            var notifyEmails = w8Ctx.Departments.Where(department => department.RecordDeleted != true &&
                                                                     department.UseEmailForNotifications == true)
                                                .Select(department => new
                                                {
                                                    name = department.Name,
                                                    email = department.Email
                                                }).ToList();

            //If none of the departments are set to recieve notifications then
            // we shouldnt send anything
            if (!notifyEmails.HasValues())
                return;

            // Subject and body carry only the order number and a link to view the quote, with no
            // client or product details.
            var notificationEmail = new EmailMessage
            {
                SendTo = new List<EmailAddress>(),
                Subject = $"ixdeRo - Quote #" + exOrder.OrderNo + " Modified",
                Body = $"<html><body>" +
                      $"<p>The Quote / Pre-Order #" + exOrder.OrderNo + " as been modified</p>" +
                      $"<p>You can view the quote by clicking <a href='https://portal.example/#/home/quotes/{exOrder.Id}'>here</a> or by logging into https://portal.example and navigating to 'Quotes/Pre-Order'</p>" +
                      "</body></html>",
                IsHTML = true
            };

            notifyEmails.ForEach(email =>
            {
                notificationEmail.SendTo.Add(new EmailAddress(email.email, email.name));
            });


            EmailHelper emailSvc = new EmailHelper();
            await emailSvc.SendEmailAsync(notificationEmail);
        }
    }
}
