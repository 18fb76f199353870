using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security;

namespace PelraRio.Controllers.Telretia.v2
{

    /// <summary>
    /// Every route is scoped by yardId and clientId. Each action checks access to the yard, then
    /// that the client exists, then the user's permission on that client: Select for reads and
    /// Write for changes.
    /// </summary>
    [ApiController]
    [Route("api/telretia/v2/{yardId}/clients/{clientId}/contacts")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class ClientContactsController : ControllerBase
    {
        #region Properties
        iW8SettingsSecurityContext _iw8Ctx;
        TelretiaAuthorization _authSvc; 
        #endregion

        #region Ctor
        /// <summary>
        /// The authorisation service is built on the same settings context that is injected here,
        /// so both share the request's context instance.
        /// </summary>
        public ClientContactsController(iW8SettingsSecurityContext iw8Ctx)
        {
            _iw8Ctx = iw8Ctx;
            // Each action calls AuthorizeAsync first, so the yard-level access check runs before
            // any client data is loaded.
            _authSvc = new TelretiaAuthorization(iw8Ctx: iw8Ctx);
        } 
        #endregion

        /// <summary>
        /// Gets all contacts for the given <paramref name="clientId"/> filtered by the given params
        /// </summary>
        /// <param name="yardId">The ID of the yard we are accessing</param>
        /// <param name="clientId">The ID of the client who's contacts we want</param>
        /// <param name="search">The search term we're using</param>
        /// <param name="showDeleted">Include items marked as deleted</param>
        /// <param name="page">The current page of results</param>
        /// <param name="pageSize">The size of the results page</param>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<ClientContactView>), 200)] 
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetClientContactsAsync([FromRoute] int yardId,
                                                                [FromRoute] int clientId,
                                                                [FromQuery] string? search = null,
                                                                [FromQuery] bool showDeleted = false,
                                                                [FromQuery] int page = 1,
                                                                [FromQuery] int pageSize = 25)
        {
            //Check Authorization for the resource
            var authResult = await _authSvc.AuthorizeAsync(Request,yardId,true);

            //--------------------------------- OUTPUT
            SearchResultsView<ClientContactView> response = new SearchResultsView<ClientContactView>();


            //Get Data
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, true))
            { 
                //Check entity being accessed exists and check permissions on it
                var entity = await w8Ctx.Clients.Include(client => client.ClientContacts)
                                                        .Where(client => client.Id == clientId)
                                                        .FirstOrDefaultAsync();

                // The client must exist before permissions are checked, so an unknown client gives
                // not-found rather than a permission error.
                if (entity == null) throw new EntityNotFoundException($"Client by id {clientId} does not exist");

                //check object permission
                if (!authResult.HasObjectPermission(entity, AuthTablePermissions.Select, yardId)) throw new InsufficientPermissionsException();

                // This guarantees the filtering, Count and paging below always have a list to work
                // on, even when the navigation comes back null.
                if (entity.ClientContacts == null) entity.ClientContacts = new List<ClientContacts>();

                //check for deleted
                if (!showDeleted) entity.ClientContacts = entity.ClientContacts.Where(contact => contact.RecordDeleted == false).ToList();

                //Apply search
                if (!string.IsNullOrWhiteSpace(search)) 
                {
                    // The search term is upper-cased once here so each comparison below only has
                    // to upper-case the contact field.
                    search = search.ToUpper();
                    // Filtering is done in memory on the loaded contacts, and the ToUpper on both
                    // sides makes it case-insensitive. A null field yields null, and "== true"
                    // turns that into false, so a null field simply does not match. Tel1 is not
                    // upper-cased, which only matters if phone numbers contain letters.
                    entity.ClientContacts = entity.ClientContacts.Where(contact => contact.Name?.ToUpper().Contains(search) == true
                                                                                | contact.Surname?.ToUpper().Contains(search) == true
                                                                                | contact.Email?.ToUpper().Contains(search) == true
                                                                                | contact.Address1?.ToUpper().Contains(search) == true
                                                                                | contact.PostOffice?.ToUpper().Contains(search) == true
                                                                                | contact.Tel1?.Contains(search) == true).ToList();
                }

                //write to output object and return
                response = new SearchResultsView<ClientContactView>
                {
                    MetaData = new ResultsMetaView
                    {
                        TotalResults = entity.ClientContacts.Count,
                        PageNumber = page,
                        PageSize = pageSize
                    },
                    Results = entity.ClientContacts.Select(contact => new ClientContactView(contact))
                                                  .Skip((page - 1) * pageSize)
                                                  .Take(pageSize)
                                                  .ToArray()
                };

                // Results holds at most pageSize items, so this is the count actually sent back;
                // it is zero when the page lies past the end, while TotalResults still counts
                // every match.
                response.MetaData.RecordsReturned = response.Results.Length;
            }
            
            return Ok(response); 
        }

        /// <summary>
        /// Gets the specified contact
        /// </summary>
        /// <param name="yardId">The ID of the yard we are accessing</param>
        /// <param name="clientId">The ID of the client who's contact we want</param>
        /// <param name="contactId">The ID of the contact we want</param>
        [HttpGet("{contactId}")]
        [ProducesResponseType(typeof(ClientContactView), 200)] 
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetClientContactsAsync([FromRoute]int yardId,
                                                                [FromRoute]int clientId,
                                                                [FromRoute]int contactId)
        {
            //Check Authorization for the resource
            var authResult = await _authSvc.AuthorizeAsync(Request,yardId,true);


            //Output Object
            ClientContactView? response = null;

            // This action loads the client synchronously, unlike the list action, which awaits
            // FirstOrDefaultAsync.
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, true))
            { 
                //Check entity being accessed exists and check permissions on it
                var client = w8Ctx.Clients.Include(client => client.ClientContacts).Where(client => client.Id == clientId).FirstOrDefault();

                // Checking existence first means an unknown client is reported as not-found before
                // any permission result is looked at.
                if (client == null) throw new EntityNotFoundException($"Client by id {clientId} does not exist");

                //check object permission
                if (!authResult.HasObjectPermission(client, AuthTablePermissions.Select, yardId)) throw new InsufficientPermissionsException();


                // The lookup is limited to this client's contacts, so a contact of another client
                // is reported as not existing. Deleted contacts are still returned here.
                var contact = client.ClientContacts?.FirstOrDefault(itm => itm.Id == contactId);

                 // A null ClientContacts collection and an unknown contactId both reach this same
                 // not-found error.
                 if(contact == null) throw new EntityNotFoundException($"Contact by id {contactId} does not exist");

                response = new ClientContactView(contact);
            }

            return Ok(response); 
        }

        /// <summary>
        /// Creates a new client contact for the given <paramref name="clientId"/> based on the given <paramref name="contactRequest"/>
        /// </summary>
        /// <param name="yardId">The ID of the yard we are accessing</param>
        /// <param name="clientId">The ID of the client that the new contact will be added to</param>
        /// <param name="contactRequest">The payload describing the new contact</param>
        [HttpPost]
        [ProducesResponseType(typeof(ClientContactView), 201)] 
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> CreateClientContactAsync([FromRoute]int yardId, 
                                                                   [FromRoute]int clientId, 
                                                                   [FromBody]ModifyClientContactRequest contactRequest)
        {
            //Check Authorization for the resource
            var authResult = await _authSvc.AuthorizeAsync(Request,yardId,true);


            //Output Object
            ClientContactView? response = null;


            //Get Data
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: false))
            { 
                //Check entity being accessed exists and check permissions on it
                var client = w8Ctx.Clients.Include(client => client.ClientContacts)
                                             .Where(client => client.Id == clientId)
                                             .FirstOrDefault();

                // An unknown client fails here before the Write permission check, so the caller
                // gets not-found rather than a permission error.
                if (client == null) throw new EntityNotFoundException($"Client by id {clientId} does not exist");

                //check object permission
                if (!authResult.HasObjectPermission(client, AuthTablePermissions.Write, yardId)) throw new InsufficientPermissionsException();

                
                //Create Contact
                var contact = await client.CreateContactAsync(contactRequest, yardId);
                // Both the client and the new contact are tracked by this context, so SaveChanges
                // must run before the context is disposed at the end of the using block. The view
                // is built afterwards so it reflects the saved contact.
                w8Ctx.SaveChanges();

                response = new ClientContactView(contact);
            }

            // The contact is created, but this returns 200 rather than the 201 declared in the
            // attribute above.
            return Ok(response); 
        }

        /// <summary>
        /// Updates a client contact for the given <paramref name="clientId"/> with the contact ID of <paramref name="contactId"/>
        /// </summary>
        /// <param name="yardId">The ID of the yard we are accessing</param>
        /// <param name="clientId">The ID of the client we will be updating</param>
        /// <param name="contactId">The ID of the contact that we will be updating within the client</param>
        /// <param name="contactRequest">The payload describing the changes to the contact</param>
        /// <returns>The new updated contact inforamtion</returns>
        [HttpPut("{contactId}")]
        [ProducesResponseType(typeof(ClientContacts), 200)] 
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> PutClientContactAsync([FromRoute]int yardId, 
                                                              [FromRoute]int clientId,
                                                              [FromRoute]int contactId,
                                                              [FromBody]ModifyClientContactRequest contactRequest)
        {
            //Check Authorization for the resource
            var authResult = await _authSvc.AuthorizeAsync(Request,yardId,true);


            //Output Object
            ClientContactView? response = null;


            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: false))
            { 
                //Check entity being accessed exists and check permissions on it
                var client = w8Ctx.Clients.Include(client => client.ClientContacts)
                                             .Where(client => client.Id == clientId)
                                             .FirstOrDefault();

                // Existence is checked before Write permission, the same order every action in
                // this controller uses.
                if (client == null) throw new EntityNotFoundException($"Client by id {clientId} does not exist");

                //check object permission
                if (!authResult.HasObjectPermission(client, AuthTablePermissions.Write, yardId)) throw new InsufficientPermissionsException();


                // The contact is looked up only among this client's loaded contacts, so a
                // contactId that belongs to another client gives not-found.
                var contact = client.ClientContacts?.FirstOrDefault(itm => itm.Id == contactId);

                if(contact == null) throw new EntityNotFoundException($"Contact by id {contactId} does not exist");
                
                //Update the contact
                await contact.UpdateAsync(contactRequest, yardId);
                // UpdateAsync only changes the tracked entity; this call writes it to the
                // database, and it has to happen before the context is disposed.
                w8Ctx.SaveChanges();

                response = new ClientContactView(contact);
            }

            return Ok(response); 
        }

        /// <summary>
        /// Marks the contact with the given <paramref name="contactId"/> as deleted
        /// </summary>
        /// <param name="yardId">The ID of the yard we are accessing</param>
        /// <param name="clientId">The ID of the client we want a contact on</param>
        /// <param name="contactId">The ID of the contact we'd liek to delete</param>
        [HttpDelete("{contactId}")]
        [ProducesResponseType((int)System.Net.HttpStatusCode.NoContent)] 
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> DeleteClientContactAsync([FromRoute]int yardId, 
                                                                 [FromRoute]int clientId,
                                                                 [FromRoute]int contactId)
        {
            //Check Authorization for the resource
            var authResult = await _authSvc.AuthorizeAsync(Request,yardId,true);



            // Deletion marks the contact as deleted through DeleteAsync and saves that change, so
            // the row stays and GET with showDeleted=true still lists it.
            using (var w8Ctx = ContextBuilder.CreateW8Context(yardId, disableDefaultTracking: false))
            { 
                //Check entity being accessed exists and check permissions on it
                var client = w8Ctx.Clients.Include(client => client.ClientContacts.Where(contact => contact.Id == contactId))
                                          .Where(client => client.Id == clientId)
                                          .FirstOrDefault();

                // An unknown client fails here even when contactId would have been valid.
                if (client == null) throw new EntityNotFoundException($"Client by id {clientId} does not exist");

                //check object permission
                if (!authResult.HasObjectPermission(client, AuthTablePermissions.Write, yardId)) throw new InsufficientPermissionsException();

                // The Include above filters the loaded contacts to contactId only, so this finds
                // nothing when the contact belongs to another client or does not exist.
                // ClientContacts is not null-checked here, unlike the other actions.
                var contact = client.ClientContacts.FirstOrDefault(c => c.Id == contactId);

                // The one message covers both a missing contact and a contact that belongs to a
                // different client, because the filtered Include loads nothing in either case.
                if(contact == null) throw new EntityNotFoundException($"Contact ID {contactId} does not exist, or does not belog to client {clientId}");
                
                //delete
                await contact.DeleteAsync(_iw8Ctx);
                w8Ctx.SaveChanges();
            }

            return NoContent(); 
        }
    }
}
