/*
 * Lists and deletes media attached to a ticket's order lines within one yard. Each action first
 * authorizes the request at table level, then opens a context for that yard and loads the ticket
 * with its order lines and their media. It then checks object-level permission on that ticket
 * before reading or changing anything. Listing flattens media across all lines and pages it in
 * memory. Deleting loads untracked entities, then attaches the matched media so it can be removed.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2;

[ApiController]
[Route("api/Telretia/V2/{yardId}/Tickets/{ticketId}/OrderLines")] // 2.0 Route
[Produces("application/json")]
[ApiExplorerSettings(GroupName = "General_V2")]
public class TicketOrderLineMediaController : ControllerBase
{
    private readonly iW8SettingsSecurityContext _ixdero;
    private readonly TelretiaAuthorization _authSvc;

    public TicketOrderLineMediaController(iW8SettingsSecurityContext ixdero)
    {
        _ixdero = ixdero;
        _authSvc = new TelretiaAuthorization(ixdero, null);
    }

    [HttpGet("Media")] // api/Telretia/V2/[YardId]/Tickets/[TicketId]/OrderLines/Media
    [ProducesResponseType(typeof(SearchResultsView<OrderLineMediaView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public ActionResult GetOrderLineMedia([FromRoute] int yardId, [FromRoute] int ticketId, [FromQuery] bool showDeleted = false, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        // The table-level result is kept and reused below for the object-level check, once the
        // ticket itself has been loaded.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(OrderLineMedia), AuthTablePermissions.Read);
        // The context is chosen by yardId, so the ticket is looked up only in that yard's
        // database, and it is disposed when the block ends.
        using (WeighingSystemContext ctx = new DBAccess(_ixdero).GetContext(yardId))
        {
            // Order lines and their media are eager-loaded in this one query, so the flattening
            // and paging below work entirely on data already in memory.
            Orders? ticket = ctx.Orders.Include(order => order.OrderLines)
                                        .ThenInclude(orderLine => orderLine.OrderLineMedia)
                                        .FirstOrDefault(order => order.Id == ticketId);

            if (ticket == null)
            {
                return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate ticket by id {ticketId}", null));
            }

            if (! authResult.HasObjectPermission(ticket, AuthTablePermissions.Read, yardId))
            {
                throw new InsufficientPermissionsException($"User does not have read permissions to ticket id {ticketId}");
            }

            // Media from every order line are merged into one list, and paging applies to this
            // list rather than to the database query.
            List<OrderLineMedia> allOrderLineMedia = ticket.OrderLines.SelectMany(orderLine => orderLine.OrderLineMedia).ToList();

            // For example, page 3 with pageSize 50 skips 100 items and takes up to 50; with 120
            // media, 20 are returned and TotalResults is 120.
            SearchResultsView<OrderLineMediaView> output = new()
            {
                MetaData = new()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = allOrderLineMedia.Count()
                },
                Results = allOrderLineMedia.Skip((page - 1) * pageSize).Take(pageSize).Select(media => new OrderLineMediaView(media)).ToArray()
            };

            // This is set after the results are built, so it is smaller than PageSize on the last
            // page and zero past the end.
            output.MetaData.RecordsReturned = output.Results.Length;

            return Ok(output);
        }
    }


    [HttpDelete("{orderLineId}/Media/{mediaId}")] // api/Telretia/V2/[YardId]/Tickets/[TicketId]/OrderLines/[OrderLineId]/Media/[MediaId]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
    public ActionResult DeleteOrderLineMedia([FromRoute] int yardId, [FromRoute] int ticketId, [FromRoute] int orderLineId, [FromRoute] int mediaId)
    {
        // Deleting needs Delete permission on the media table and also Write permission on the
        // ticket object, checked further down.
        var authResult = _authSvc.Authorize(Request, yardId, typeof(OrderLineMedia), AuthTablePermissions.Delete);
        using (WeighingSystemContext ctx = new DBAccess(_ixdero).GetContext(yardId))
        {
            // The entities are loaded untracked, so the media found below has to be attached
            // before the context can delete it.
            Orders? ticket = ctx.Orders.AsNoTracking().Include(order => order.OrderLines)
                                        .ThenInclude(orderLine => orderLine.OrderLineMedia)
                                        .FirstOrDefault(order => order.Id == ticketId);

            if (ticket == null)
            {
                return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate ticket by id {ticketId}", null));
            }

            if (! authResult.HasObjectPermission(ticket, AuthTablePermissions.Write, yardId))
            {
                throw new InsufficientPermissionsException($"User does not have write permissions to ticket id {ticketId}");
            }

            // An order line that belongs to another ticket is treated as missing here, and this
            // case is thrown rather than returned as a NotFound result.
            if (! ticket.OrderLines.Any(orderLine => orderLine.Id == orderLineId))
            {
                throw new EntityNotFoundException($"Unable to locate orderline by id {orderLineId}");
            }

            // Matching on both ids keeps media that belong to another line of the same ticket from
            // being deleted through this route.
            OrderLineMedia? media = ticket.OrderLines.SelectMany(orderLine => orderLine.OrderLineMedia)
                                                        .FirstOrDefault(orderLineMedia =>
                                                                        orderLineMedia.Id == mediaId &&
                                                                        orderLineMedia.OrderLineId == orderLineId);
            if (media == null)
            {
                return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate OrderLineMedia associated with OrderLine {orderLineId} by id {mediaId}", null));
            }

            // Attach starts tracking the untracked entity so Remove can mark it deleted, and
            // SaveChanges then removes only that media row.
            ctx.OrderLineMedia.Attach(media);
            ctx.OrderLineMedia.Remove(media);
            ctx.SaveChanges();

            return NoContent();
        }
    }

}
