/*
 * Serves HTTP endpoints that list, fetch, create, replace, patch and delete the order lines of one
 * ticket in one yard. The two read actions check table-level read access on OrderLines and open a
 * context with a second argument of true. They then load the ticket with all its lines untracked,
 * check object-level read access on that ticket, and filter and page the lines in memory. The
 * write actions authorize the request, load the ticket through TicketManager and refuse any change
 * when the ticket is closed. They then change the line, call the manager's Save, and call
 * SaveChangesAsync last, after any price recalculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using PelraRio.APIModels.Request;
using PelraRio.Common.Models;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.WeighingSystem;

using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelraRio.Controllers.Telretia.v2;

/// <summary>
/// Controller for ticket orderlines
/// </summary>
[Route("api/Telretia/V2/{yardId}/Tickets/{ticketId}/OrderLines")]
[Produces("application/json")]
[ProducesErrorResponseType(typeof(ErrorResultView))]
[ApiController]
[ApiExplorerSettings(GroupName = "General_V2")]
public class TicketOrderLinesController : ControllerBase
{
  /// <summary>
  /// Status value for a closed ticket. Each write action compares the loaded ticket's Status with
  /// it and throws InvalidOperationException on a match, before touching any line.
  /// </summary>
  private const int TicketStatusClosed = 2;

  /// <summary>
  /// Injected bundle that supplies the authorization service and the per-yard context factory. Each
  /// action creates its own context and disposes it at the end.
  /// </summary>
  private readonly iW8Bundle _iw8Bundle;
  /// <summary>
  ///   Construct
  /// </summary>
  public TicketOrderLinesController(iW8Bundle ixdero)
  {
    _iw8Bundle = ixdero;
  }



  /// <summary>
  /// Gets order lines for a ticket
  /// </summary>
  /// <param name="yardId">Yard id</param>
  /// <param name="ticketId">ticket Id</param>
  /// <param name="showDeleted">return deleted order lines</param>
  /// <param name="page">Page to fetch</param>
  /// <param name="pageSize">page size</param>
  [HttpGet]
  [ProducesResponseType(typeof(SearchResultsView<OrderLineViewV2>), (int)HttpStatusCode.OK)]
  public ActionResult GetTicketOrderlines([FromRoute] int yardId, [FromRoute] int ticketId, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
  {
    // The table-level check comes first, and its result is reused below for the object-level check
    // on the loaded ticket.
    var auth = _iw8Bundle.AuthSvc.Authorize(Request, yardId, typeof(OrderLines), AuthTablePermissions.READ);
    using var w8Ctx = _iw8Bundle.CreateW8Context(yardId, true);
    // All of the ticket's lines are loaded untracked, so the deleted filter, the count and the
    // paging below all run in memory rather than in the query.
    var ticket = w8Ctx.Orders
                      .Include(order => order.OrderLines)
                      .AsNoTracking()
                      .FirstOrDefault(order => order.Id == ticketId);
    if (ticket == null)
    {
      throw new EntityNotFoundException($"Unable to locate ticket with id {ticketId}");
    }
    if (!auth.HasObjectPermission(ticket, AuthTablePermissions.READ, yardId))
    {
      throw new InsufficientPermissionsException("User does not have read permissions to this entity");
    }
    if (!showDeleted)
    {
      // A null RecordDeleted counts as not deleted. Replacing the collection on an untracked
      // entity only shapes the response.
      ticket.OrderLines = ticket.OrderLines.Where(ol => !(ol.RecordDeleted ?? false)).ToArray();
    }
    var results = new SearchResultsView<OrderLineViewV2>
    {
      MetaData = new ResultsMetaView
      {
        PageNumber = page,
        PageSize = pageSize,
        TotalResults = ticket.OrderLines.Count()
      },
       Results = ticket.OrderLines.Skip((page - 1) * pageSize).Take(pageSize).Select(orderLine =>
       {
         return new OrderLineViewV2(orderLine);
       }).ToArray()
    };
    // This is set from the materialized array, so on the last page it can be smaller than
    // PageSize, and past the end it is 0.
    results.MetaData.RecordsReturned = results.Results.Length;

    return Ok(results);
  }

  /// <summary>
  /// Gets an order line for a ticket
  /// </summary>
  /// <param name="yardId">Yard id</param>
  /// <param name="ticketId">ticket Id</param>
  /// <param name="orderLineId">orderline id</param>
  [HttpGet("{orderLineId}")]
  [ProducesResponseType(typeof(OrderLineViewV2), (int)HttpStatusCode.OK)]
  public ActionResult GetOrderlineById([FromRoute] int yardId, [FromRoute] int ticketId, [FromRoute] int orderLineId)
  {
    // Same load-and-authorize sequence as the list action, with the same exceptions for a missing
    // ticket or missing permission.
    var auth = _iw8Bundle.AuthSvc.Authorize(Request, yardId, typeof(OrderLines), AuthTablePermissions.READ);
    using var w8Ctx = _iw8Bundle.CreateW8Context(yardId, true);
    var ticket = w8Ctx.Orders
                      .Include(order => order.OrderLines)
                      .AsNoTracking()
                      .FirstOrDefault(order => order.Id == ticketId);
    if (ticket == null)
    {
      throw new EntityNotFoundException($"Unable to locate ticket with id {ticketId}");
    }
    if (!auth.HasObjectPermission(ticket, AuthTablePermissions.READ, yardId))
    {
      throw new InsufficientPermissionsException("User does not have read permissions to this entity");
    }
    // No deleted filter applies here, so a line with RecordDeleted set is still returned.
    var orderline = ticket.OrderLines.FirstOrDefault(ol => ol.Id == orderLineId);
    if (orderline == null)
    {
      // A missing ticket throws EntityNotFoundException, but a missing line on an existing ticket
      // returns a 404 result with an ErrorResultView directly.
      return this.NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate Orderline with id {orderLineId}"));
    }

    return Ok(new OrderLineViewV2(orderline));
  }



  /// <summary>
  /// Adds Orderlines to a ticket
  /// </summary>
  /// <param name="yardId">Yard Id</param>
  /// <param name="ticketId">ticket id</param>
  /// <param name="request">order line post body</param>
  [HttpPost]
  [ProducesResponseType(typeof(OrderLineViewV2), (int)HttpStatusCode.Created)]
  public async Task<IActionResult> CreateOrderlineAsync([FromRoute] int yardId, [FromRoute] int ticketId, [FromBody] ModifyOrderLineRequest request)
  {
    // Writes use AuthorizeAsync with only the request and the yard. The returned value is handed
    // to TicketManager.Save.
    var auth = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request, yardId);

    // Created without the second argument that the read actions pass.
    using var ctx = _iw8Bundle.CreateW8Context(yardId);

    var tm = new TicketManager(ctx);
    // Load must run before tm.Ticket is read for the closed check.
    tm.Load(ticketId);

    if (tm.Ticket.Status == TicketStatusClosed)
    {
      throw new InvalidOperationException("Cannot create, modify, or delete orderlines on closed tickets");
    }

    var newOrderLine = tm.CreateOrderLine(request);
    tm.Save(auth, yardId);
    // Runs after the manager's Save. The price fields it sets are written by the SaveChangesAsync
    // that follows.
    RecalculatePrice(tm.Ticket.DepartmentId, newOrderLine, ctx);
    await ctx.SaveChangesAsync();

    return Ok(new OrderLineViewV2(newOrderLine));
  }


  /// <summary>
  /// Replaces a ticket orderline
  /// </summary>
  /// <param name="yardId">Yard Id</param>
  /// <param name="ticketId">ticket id</param>
  /// <param name="orderLineId">orderline id</param>
  /// <param name="request">order line post body</param>
  [HttpPut("{orderlineId}")]
  [ProducesResponseType(typeof(OrderLineViewV2), (int)HttpStatusCode.OK)]
  public async Task<IActionResult> ReplaceOrderLineAsync([FromRoute] int yardId, [FromRoute] int ticketId, [FromRoute] int orderLineId, [FromBody] ModifyOrderLineRequest request)
  {
    var auth = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request, yardId);

    using var ctx = _iw8Bundle.CreateW8Context(yardId);


    // The route id overwrites any OrderLineId sent in the body, so ReplaceOrderLine acts on the
    // line named in the URL.
    request.OrderLineId = orderLineId;
    var tm = new TicketManager(ctx);
    tm.Load(ticketId);

    if (tm.Ticket.Status == TicketStatusClosed)
    {
      throw new InvalidOperationException("Cannot create, modify, or delete orderlines on closed tickets");
    }

    var newOrderLine = tm.ReplaceOrderLine(request);
    tm.Save(auth, yardId);
    RecalculatePrice(tm.Ticket.DepartmentId, newOrderLine, ctx);
    await ctx.SaveChangesAsync();

    return Ok(new OrderLineViewV2(newOrderLine));
  }



  /// <summary>
  /// Updates a single property of a ticket orderline
  /// </summary>
  /// <param name="yardId">Yard id</param>
  /// <param name="ticketId">ticket Id</param>
  /// <param name="orderLineId">orderline id</param>
  /// <param name="patchDocument">Data to patch</param>
  /// <param name="recalculatePrices">recalculate pricing on order lines</param>
  [HttpPatch("{orderLineId}")]
  [ProducesResponseType(typeof(OrderLineViewV2), (int)HttpStatusCode.OK)]
  public async Task<IActionResult> PatchOrderLineAsync([FromRoute] int yardId, [FromRoute] int ticketId, [FromRoute] int orderLineId, [FromBody] JsonPatchDocument patchDocument, [FromQuery] bool recalculatePrices = false)
  {
    var auth = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request, yardId);

    using var ctx = _iw8Bundle.CreateW8Context(yardId);

    var tm = new TicketManager(ctx);
    tm.Load(ticketId);

    if (tm.Ticket.Status == TicketStatusClosed)
    {
      throw new InvalidOperationException("Cannot create, modify, or delete orderlines on closed tickets");
    }

    // Only lines of the loaded ticket are searched, so an id that belongs to another ticket throws
    // EntityNotFoundException.
    var orderLine = tm.Ticket.OrderLines.FirstOrDefault(ol => ol.Id == orderLineId) ?? throw new EntityNotFoundException("OrderLine could not be located");

    var patchHelper = new Common.Utilities.EntityPatch();

    // The patch is validated against the OrderLines type for this yard before it is applied. On
    // failure, LastError becomes the message and the line is left unchanged.
    if (!patchHelper.ValidatePatchDoc(typeof(OrderLines), patchDocument, yardId))
    {
      throw new InvalidInputException(patchHelper.LastError);
    }

    // ApplyTo writes the patched values straight onto the loaded entity. The manager's Save and
    // the context save that follow persist them.
    patchDocument.ApplyTo(orderLine);

    tm.Save(auth, yardId);

    // Prices are recalculated only when the query flag is true; otherwise the price fields keep
    // their stored or patched values.
    if (recalculatePrices)
    {
      RecalculatePrice(tm.Ticket.DepartmentId, orderLine, ctx);
    }

    await ctx.SaveChangesAsync();


    return Ok(new OrderLineViewV2(orderLine));
  }


  /// <summary>
  /// Deletes a ticket orderline
  /// </summary>
  /// <param name="yardId">Yard id</param>
  /// <param name="ticketId">ticket Id</param>
  /// <param name="orderLineId">orderline id</param>
  [HttpDelete("{orderLineId}")]
  [ProducesResponseType(typeof(OrderLineViewV2), (int)HttpStatusCode.NoContent)]
  public async Task<IActionResult> DeleteOrderLineAsync([FromRoute] int yardId, [FromRoute] int ticketId, [FromRoute] int orderLineId)
  {
    var auth = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request, yardId);

    using var ctx = _iw8Bundle.CreateW8Context(yardId);

    var tm = new TicketManager(ctx);
    tm.Load(ticketId);

    if (tm.Ticket.Status == TicketStatusClosed)
    {
      throw new InvalidOperationException("Cannot create, modify, or delete orderlines on closed tickets");
    }

    var orderLine = tm.Ticket.OrderLines.FirstOrDefault(ol => ol.Id == orderLineId) ?? throw new EntityNotFoundException("OrderLine could not be located");

    // Remove marks the entity for deletion in the context, so the row is removed rather than
    // flagged through RecordDeleted. This happens before the manager's Save.
    ctx.OrderLines.Remove(orderLine);
    tm.Save(auth, yardId);
    await ctx.SaveChangesAsync();

    // Returns 204 with no body.
    return NoContent();
  }


  #region Internal Functions --------------------------------------------------

  /// <summary>
  /// Recalculates orderline price snapshot
  /// </summary>
  /// <param name="departmentId">department id</param>
  /// <param name="orderline">Orderline object</param>
  /// <param name="w8Ctx">W8 Context</param>
  /// <param name="priceManagerSettings">settings can be passed in here if you already have it queried to save additional round trips</param>
  /// <returns>Updated orderline</returns>
  private OrderLines RecalculatePrice(int departmentId, OrderLines orderline, WeighingSystemContext w8Ctx, Common.Utilities.PriceManagerSettings? priceManagerSettings = null)
  {
    // Settings are queried only when none are passed. All three callers in this class pass none,
    // so each recalculation reads them from AppSettingsManager for the ticket's department.
    if (priceManagerSettings == null)
    {
      var appSettingsManager = new AppSettingsManager(w8Ctx);
      priceManagerSettings = appSettingsManager.GetPriceManagerSettings(departmentId);
    }

    var priceManager = new Common.Utilities.PriceManager(w8Ctx, priceManagerSettings);
    // The price manager is pointed at the line by its Id, not given the entity itself.
    priceManager.SetOrderline(orderline.Id);
    var priceDetails = priceManager.GetPrice();
    // The pricing method enum is stored as an int. BaseAmount and ProductUnitPrice are overwritten
    // on the passed instance, which is also returned; the callers here ignore the return value.
    orderline.PricingMethod = (int)priceDetails.Method;
    orderline.BaseAmount = priceDetails.OrderLinePrice;
    orderline.ProductUnitPrice = priceDetails.ProductUnitPrice;
    return orderline;
  }

  #endregion
}
