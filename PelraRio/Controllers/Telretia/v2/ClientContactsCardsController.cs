/*
 * Serves the cards on file of one contact of one client within one yard: a paged list, a single
 * card, and a delete. Every action first authorizes the caller for the yard, then opens a per-yard
 * context built from the injected settings context. It loads the client with its contacts and
 * their cards, and walks down client, contact, then card. At any missing level it throws
 * EntityNotFoundException, so a contact of another client is never reached. Only the delete action
 * writes changes, and it saves once at the end.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2;

/// <summary>
/// This Controller handles Client Contact Cards CRUD
/// </summary>
[ApiController]
[Route("api/telretia/v2/{yardId}/clients/{clientId}/contacts/{contactId}/cards")]
[ApiExplorerSettings(GroupName = "General_V2")]
[Produces("application/json")]
public class ClientContactsCardsController : ControllerBase
{
    /// <summary>
    /// Settings context shared by the authorization service and by ContextBuilder when each request
    /// opens its per-yard context.
    /// </summary>
    private iW8SettingsSecurityContext _iw8Ctx;
    private TelretiaAuthorization _authSvc;

    public ClientContactsCardsController(iW8SettingsSecurityContext iw8Ctx)
    {
        _iw8Ctx = iw8Ctx;
        // The authorizer is built over the same settings context instance, so both work against
        // the same request-scoped context.
        _authSvc = new TelretiaAuthorization(iw8Ctx);
    }

    
    #region GET Endpoint

    /// <summary>
    /// Retrieves cards on file for the specified contact
    /// </summary>
    [HttpGet]
    [ProducesErrorResponseType(typeof(ErrorResultView))]
    [ProducesResponseType(typeof(SearchResultsView<CardOnFileSlimView>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetCardsOnFileAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int contactId,
        [FromQuery] bool showDeleted = false, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25)
    {
        //Authorize Access
        var authResult = await this._authSvc.AuthorizeAsync(Request, yardId, true);

        //SearchResults response machinery.
        SearchResultsView<CardOnFileSlimView>? cardsResult = null;

        // The using declaration disposes the per-yard context when the action returns or throws.
        using var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx);

        //Ensure client exists
        Clients? client = await w8Ctx.Clients.Include(client => client.ClientContacts).ThenInclude(contact => contact.CreditCards).FirstOrDefaultAsync(client => client.Id == clientId);
        if (client == null)
        {
            throw new EntityNotFoundException($"Unable to locate client by id {clientId}");
        }
        
        //Locate contact
        ClientContacts? contact = client.ClientContacts.FirstOrDefault(clientContact => clientContact.Id == contactId);
        if (contact == null)
        {
            throw new EntityNotFoundException($"Unable to locate a contact by id {contactId} that belongs to client with the Id of {clientId}");
        }

        // RecordDeleted is nullable, and GetValueOrDefault makes null count as not deleted, so
        // those cards stay in the list.
        if (!showDeleted)
        {
            // This only replaces the loaded collection in memory so the count and paging below see
            // the filtered cards; the GET action never saves it.
            contact.CreditCards = contact.CreditCards.Where(card => !card.RecordDeleted.GetValueOrDefault()).ToList();
        }

        // TotalResults counts the filtered cards before paging. With page 3 and pageSize 25, Skip
        // removes 50 cards and Take returns up to 25. A page of 1 gives a skip of 0, and a page of
        // 0 or less gives a zero or negative count, which LINQ treats as skipping nothing.
        cardsResult = new SearchResultsView<CardOnFileSlimView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = contact.CreditCards.Count()
                },
                Results = contact.CreditCards.Skip((page - 1) * pageSize).Take(pageSize)
                    .Select(card => new CardOnFileSlimView(card))
                    .ToArray()
            };
            // RecordsReturned can be smaller than PageSize on the last page. For example, 30 cards
            // with page 2 and size 25 give 25 total-skipped and 5 returned.
            cardsResult.MetaData.RecordsReturned = cardsResult.Results.Length;
        return Ok(cardsResult);
    }
    
    /// <summary>
    /// Retrieves a specified card on file
    /// </summary>
    [HttpGet("{cardId}")]
    [ProducesErrorResponseType(typeof(ErrorResultView))]
    [ProducesResponseType(typeof(CardOnFileView), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetCardsOnFileByIdAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int contactId,
        [FromRoute] int cardId)
    {
        //Authorize Access
        var authResult = await this._authSvc.AuthorizeAsync(Request, yardId, true);
        
        //Card Result response machinery.
        CardOnFileView? cardResult = null;
        
        using var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx);
        
        //Ensure client exists
        Clients? client = await w8Ctx.Clients.Include(client => client.ClientContacts).ThenInclude(contact => contact.CreditCards.Where(card => card.Id == cardId)).FirstOrDefaultAsync(client => client.Id == clientId);
        if (client == null)
        {
            throw new EntityNotFoundException($"Unable to locate client by id {clientId}");
        }
        
        //Locate contact
        ClientContacts? contact = client.ClientContacts.FirstOrDefault(clientContact => clientContact.Id == contactId);
        if (contact == null)
        {
            throw new EntityNotFoundException($"Unable to locate a contact by id {contactId} that belongs to client with the Id of {clientId}");
        }
        
        //Locate Card on File
        ClientContactsCreditCards? card = contact.CreditCards.SingleOrDefault();
        if (card == null)
        {
            throw new EntityNotFoundException($"Unable to locate a card on file with the id {cardId} for the specified contact");
        }

        cardResult = new CardOnFileView(card);
        return Ok(cardResult);
    }

    #endregion

    #region DELETE
    

    /// <summary>
    /// Deletes a card on file.
    /// </summary>
    [HttpDelete("{cardId}")]
    [ProducesErrorResponseType(typeof(ErrorResultView))]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> OnDeleteCardOnFileAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromRoute] int contactId,
        [FromRoute] int cardId, [FromQuery] bool deactivate = true)
    {
        //Authorize Access
        var authResult = this._authSvc.Authorize(Request, yardId, true);
        using var w8Ctx = ContextBuilder.CreateW8Context(yardId, _iw8Ctx);
        //Ensure client exists
        Clients? client = await w8Ctx.Clients.Include(client => client.ClientContacts).ThenInclude(contact => contact.CreditCards.Where(card => card.Id == cardId)).FirstOrDefaultAsync(client => client.Id == clientId);
        if (client == null)
        {
            throw new EntityNotFoundException($"Unable to locate client by id {clientId}");
        }
        
        //Locate contact
        ClientContacts? contact = client.ClientContacts.FirstOrDefault(clientContact => clientContact.Id == contactId);
        if (contact == null)
        {
            throw new EntityNotFoundException($"Unable to locate a contact by id {contactId} that belongs to client with the Id of {clientId}");
        }
        //Locate Card on File
        ClientContactsCreditCards? card = contact.CreditCards.SingleOrDefault();
        if (card == null)
        {
            throw new EntityNotFoundException($"Unable to locate a card on file with the id {cardId} for the specified contact");
        }
        
        // Attaching registers the card with the card set, so whatever DeleteAsync changes on it is
        // written by SaveChangesAsync.
        w8Ctx.ClientContactsCreditCards.Attach(card);
        if (deactivate)
        {
            //Grab merchantId if it exists.
            string? merchId = w8Ctx.Departments.Where(dept => dept.RecordDeleted != true && !string.IsNullOrWhiteSpace(dept.TelreTiaPayMerchantID)).Select(dept => dept.TelreTiaPayMerchantID).FirstOrDefault();
            await card.DeleteAsync(merchId);
        }
        else
        {
            // With deactivate false, DeleteAsync gets no merchant id, and the department lookup is
            // skipped.
            await card.DeleteAsync(null);
        }

        // This must follow DeleteAsync so its changes are persisted in one save before the empty
        // 204 response.
        await w8Ctx.SaveChangesAsync();
        return NoContent();
    }
    #endregion

}
