/*
 * An ASP.NET Core API controller for per-yard client records: it issues the next reference number,
 * lists with filters and paging, and fetches, patches, replaces, creates and deletes single
 * clients. Each action first awaits AuthSvc.AuthorizeAsync on the injected bundle with the request
 * and yardId, and later hands the returned auth object to the query filters and to SaveChanges.
 * Every action opens its own data context for the yard and disposes it before returning. Read
 * actions pass true as the context's second argument and write actions pass false. Get, patch, put
 * and delete locate a client the same way: by Id, or by reference number within a company when
 * companyId is supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Extensions;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The {yardId} route segment binds to the yardId parameter of every action, so each request is
    /// scoped to one yard's database.
    /// </summary>
    [ApiController]
    [Route("api/telretia/v2/{yardId}/[controller]")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    public class ClientsController : ControllerBase
    {
        /// <summary>
        /// Injected bundle that supplies both the authorization service and the yard-specific data
        /// contexts used by every action.
        /// </summary>
        private readonly iW8Bundle _ixdero;

        /// <summary>
        /// Receives the bundle through dependency injection and keeps it for the controller's
        /// lifetime.
        /// </summary>
        public ClientsController(iW8Bundle iw8Bundle)
        {
            _ixdero = iw8Bundle;
        }

        /// <summary>
        /// Get the next auto reference number for a client
        /// </summary>
        [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpGet("nextrefno")]
        public async Task<ActionResult<int>> GetNextRefNoAsync(int yardId)
        {
            // Authorization is awaited before the database is touched.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, true);
            var nextRef = 0;
            // Unlike the other actions, this one builds its context through SQL.DBAccess rather
            // than through the bundle.
            using (var db = new SQL.DBAccess().GetContext(yardId))
            {
                // The cast to int? makes Max return null on an empty table, so the first number is
                // 0 + 1 = 1. If the highest RefNo is 41, the result is 42. No RecordDeleted filter
                // is applied, so deleted clients still count toward the maximum.
                nextRef = (db.Clients.Max(m => (int?)m.RefNo) ?? 0) + 1;
            }
            return (nextRef);
        }



        /// <summary>
        /// Get a filtered list of clients.
        /// </summary>
        /// <param name="yardId">The unique identifer of the yard to retrieve the client from.</param>
        /// <param name="taxExempt">Identifies either if the person is tax exempt or not. Null retrieves all tax exempt or non exempt records.</param>
        /// <param name="page">The current page you require. This controls the start index for record retrieval.</param>
        /// <param name="pageSize">The amount of records to return per page (this controls how many records are brought back).</param>
        [ProducesResponseType(typeof(SearchResultsView<PelraRio.APIModels.Response.ClientView>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpGet]
        public async Task<IActionResult> GetClientsAsync(
            [FromRoute] int yardId,
            [FromQuery] string order,
            [FromQuery] string search,
            [FromQuery] bool? taxExempt, [FromQuery] int[] clientId,
            [FromQuery] int? limitRecords,
            [FromQuery] int? days,
            [FromQuery] int? clientType,
            [FromQuery] int? page = 1, [FromQuery] int? pageSize = 50,
            [FromQuery] string accountId = null)
        {
            // Requires Read permission on the Clients table. The returned auth value later limits
            // the rows the caller can see.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Read);

            // Returns 400 with the raw model state when query binding failed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var data = new List<SQL.Databases.WeighingSystem.Clients>();

            using (var db = _ixdero.CreateW8Context(yardId, true))
            {

                // Soft-deleted rows are excluded up front, and PostCode is eager-loaded for the
                // view. Each filter below only composes the IQueryable; nothing executes until
                // ToList.
                var rslt = db.Clients.Include(opt => opt.PostCode).Where(opt => opt.RecordDeleted == false);

                // The null-conditional length check means a missing or empty clientId array skips
                // this filter instead of matching nothing.
                if (clientId?.Length >= 1)
                {
                    rslt = rslt.Where(client => clientId.Contains(client.Id));
                }

                // A null taxExempt leaves both exempt and non-exempt clients in the result.
                if (taxExempt.HasValue)
                {
                    rslt = rslt.Where(client => client.TaxExempt == taxExempt.Value);
                }

                if (!String.IsNullOrEmpty(search))
                {
                    // The term and each column are uppercased, so matching ignores case. RefNo is
                    // matched as text, so "12" matches 12, 120 and 312.
                    search = search.ToUpper();
                    rslt = rslt.Where(m =>
                        m.Name.ToUpper().Contains(search) ||
                        m.RefNo.ToString().Contains(search) ||
                        m.Address1.ToUpper().Contains(search) ||
                        m.PostOffice.ToUpper().Contains(search) ||
                        m.State.ToUpper().Contains(search)
                    );
                }

                // Only "desc", "asc" and "top" are recognised, in any case. Any other value leaves
                // the query without an explicit order.
                if (!string.IsNullOrEmpty(order))
                {
                    DateTime searchDate;
                    switch (order.ToLower())
                    {
                        case "desc":
                            rslt = rslt.OrderByDescending(m => m.RecordCreated);
                            break;
                        case "asc":
                            rslt = rslt.OrderBy(m => m.RecordCreated);
                            break;
                        case "top":
                            // For "top", the window runs back from the server's local time. For
                            // example, days = 30 keeps orders from the last 30 days, and no days
                            // value falls back to 3650 days.
                            searchDate = DateTime.Now;
                            if (days.HasValue)
                            {
                                searchDate = searchDate.AddDays(days.Value * -1);
                            }
                            else
                            {
                                searchDate = searchDate.AddDays(-1 * 3650);
                            }

                            // Counts orders per client inside the window and ranks them busiest
                            // first. ToList runs this as a separate query right away, before the
                            // client query executes.
                            var clientIs = db.Orders.Where(or => or.RecordCreated >= searchDate)
                                .GroupBy(o => o.ClientId).Select(ci => new
                                {
                                    ID = ci.Key,
                                    count = ci.Count()
                                }).OrderByDescending(or=> or.count)
                                .ToList();

                            // Trims the ranked list, so limitRecords = 5 keeps the five busiest
                            // client IDs. The same limit is applied again to the client rows
                            // below.
                            if (limitRecords.HasValue)
                            {
                                clientIs = clientIs.Take(limitRecords.Value).ToList();
                            }
                                

                            // Groups whose ClientId is null are dropped. The ranking only decides
                            // which IDs remain; the clients query gets no ordering by count.
                            var clientIds = clientIs.Where(opt => opt.ID.HasValue).Select(i => i.ID.Value).ToList();

                            rslt = rslt.Where(v => clientIds.Contains(v.Id));
                            break;
                    }
                }

                if (clientType.HasValue)
                {
                    // clientType is used as a bit mask against Status, and a row matches when any
                    // bit is shared. For example, 6 matches Status 2, 4 or 7 but not 1 or 8.
                    rslt = rslt.Where(opt => (opt.Status & clientType.Value) > 0);
                }

                if (!string.IsNullOrEmpty(accountId))
                {
                    // Substring match on AccountId that ignores case, done the same way as the
                    // search term.
                    accountId = accountId.ToUpper();
                    rslt = rslt.Where(client => client.AccountId.ToUpper().Contains(accountId));
                }

                if (limitRecords.HasValue)
                {
                    // This cap is applied before the authorization filter and paging. TotalResults
                    // can therefore never exceed limitRecords, and the filter may leave fewer
                    // rows.
                    rslt = rslt.Take(limitRecords.Value);
                }

                //filter the clients to what the user is entitled to view
                data = rslt.ApplyAuthFilters(auth, yardId).ToList();
            }



            // TotalResults is the count after all filters and the limit, but before paging. It
            // tells the caller how many pages exist.
            var dataPaged = new SearchResultsView<APIModels.Response.ClientView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page.Value,
                    PageSize = pageSize.Value,
                    TotalResults = data.Count()
                }
            };
            var pagedViewResults = new List<APIModels.Response.ClientView>();

            //Apply page details to result
            data = data.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value).ToList();
            data.ForEach(c => pagedViewResults.Add(new APIModels.Response.ClientView(c)));

            // RecordsReturned is the number of rows on this page, which can be smaller than
            // PageSize on the last page.
            dataPaged.MetaData.RecordsReturned = pagedViewResults.Count();
            dataPaged.Results = pagedViewResults.ToArray();

            return Ok(dataPaged);
        }

        /// <summary>
        /// Get a single client by it's unique Id
        /// </summary>
        /// <param name="clientId">The unique Id of the client to retrieve.</param>
        /// <param name="companyId">Optional company Id. When provided the clientId becomes the client's ref number.</param>
        [ProducesResponseType(typeof(PelraRio.APIModels.Response.ClientView), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpGet("{clientId}")]
        public async Task<IActionResult> GetClientAsync([FromRoute] int yardId, [FromRoute] int clientId, [FromQuery] int? companyId = null)
        {
            // Requires Read permission on the Clients table.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Read);

            SQL.Databases.WeighingSystem.Clients result = null;

            using (var db = _ixdero.CreateW8Context(yardId, true))
            {
                // Neither lookup branch below excludes soft-deleted rows, unlike the list action.
                var qry = db.Clients.Include(opt => opt.PostCode);

                // With companyId, the route's clientId is read as a RefNo within that company.
                // SingleOrDefault throws when more than one row matches, and the catch turns that
                // into a 400 that tells the caller to use the Id instead.
                if (companyId.HasValue)
                {
                    try
                    {
                        result = auth.FilterQuery(qry.Where(opt => opt.RefNo == clientId && opt.CompanyId == companyId.Value),
                            yardId).SingleOrDefault();

                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView() { ErrorReason = "Multiple entities match conditions", ErrorDetails = $"Multiple clients for Company Id {companyId} are associated with reference number {clientId}, please use Client Id to complete this request", ExceptionMessage = ex.Message });
                    }
                }
                else
                {
                    // Lookup by primary key. FirstOrDefault returns null when the row is missing
                    // or filtered out by authorization.
                    result = auth.FilterQuery(qry.Where(opt => opt.Id == clientId),
                        yardId).FirstOrDefault();
                }

            }

            // Not-found is signalled by an exception after the context is disposed, not by a
            // NotFound result.
            if (result == null)
            {
                throw new EntityNotFoundException("Unable to locate client");
            }


            return Ok(new APIModels.Response.ClientView(result));
        }


        /// <summary>
        /// Modify a specific client by their Id (Using Json Patch).
        /// </summary>
        /// <remarks>
        /// This method is used to update a clients details. This method uses the http patch verb to denote that the action is an incremental update operation.
        /// </remarks>
        /// <param name="yardId">The yard the client resides in.</param>
        /// <param name="clientId">The unique id of the client you're updating.</param>
        /// <param name="patchDoc">The update contract for the client, the body of this request is a jsonpatchdocument.</param>
        /// <param name="companyId">Optional company Id. When provided the clientId becomes the client's ref number.</param>
        [ProducesResponseType(typeof(PelraRio.APIModels.Response.ClientView), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpPatch("{clientId}")]
        public async Task<IActionResult> PatchClientAsync([FromRoute] int yardId, [FromRoute] int clientId,
            [FromBody] Microsoft.AspNetCore.JsonPatch.JsonPatchDocument patchDoc, [FromQuery] int? companyId = null)
        {
            // Requires Modify permission on the Clients table.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Modify);

            APIModels.Response.ClientView rslt = null;

            // A write context is opened so that the loaded entity is tracked and the patch is
            // persisted by SaveChanges.
            using (var db = _ixdero.CreateW8Context(yardId, false))
            {
                SQL.Databases.WeighingSystem.Clients resultById = null;

                if (companyId.HasValue)
                {
                    try
                    {
                        // The company and RefNo branch skips soft-deleted rows, but the Id branch
                        // below does not.
                        resultById = auth.FilterQuery(db.Clients.Where(opt => opt.RefNo == clientId && opt.CompanyId == companyId && opt.RecordDeleted == false),
                            yardId).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {                        
                        return BadRequest(new ErrorResultView() { ErrorReason = "Multiple entities match conditions", ErrorDetails = $"Multiple clients for Company Id {companyId} are associated with reference number {clientId}, please use Client Id to complete this request", ExceptionMessage = ex.Message});
                    }
                    
                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Unable to location client by ReferenceNumber {clientId} and Company Id {companyId}");
                    }
                }
                else
                {
                    resultById = auth.FilterQuery(db.Clients.Where(opt => opt.Id == clientId),
                        yardId).FirstOrDefault();
                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Client ID {clientId} does not exist");
                    }
                }

                // The patch is applied to the tracked entity before saving. The view is built
                // after SaveChanges, so it reflects the saved state.
                resultById.Patch(patchDoc, yardId);

                db.SaveChanges(auth, yardId);
                rslt = new APIModels.Response.ClientView(resultById);
            }

            return Ok(rslt);
        }


        /// <summary>
        /// Replaces a current client.
        /// </summary>
        /// <param name="companyId">Optional company Id. When provided the clientId becomes the client's ref number.</param>
        [ProducesResponseType(typeof(PelraRio.APIModels.Response.ClientView), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpPut("{clientId}")]
        public async Task<IActionResult> PutClientAsync([FromRoute] int yardId, [FromRoute] int clientId,
            [FromBody] APIModels.Request.ModifyClientRequest clientRequest,[FromQuery] int? companyId = null)
        {
            // Requires Modify permission on the Clients table.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Modify);
            APIModels.Response.ClientView rslt = null;

            using (var db = _ixdero.CreateW8Context(yardId, false))
            {
                // When the body omits CompanyId, it is set to 1 before the fields are copied. This
                // applies even when the lookup uses the query-string companyId.
                if (!clientRequest.CompanyId.HasValue)
                {
                    clientRequest.CompanyId = 1;
                }

                SQL.Databases.WeighingSystem.Clients resultById = null;


                if (companyId.HasValue)
                {
                    try
                    {
                        resultById = auth.FilterQuery(db.Clients.Where(opt => opt.RefNo == clientId && opt.CompanyId == companyId && opt.RecordDeleted == false),
                            yardId).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView() { ErrorReason = "Multiple entities match conditions", ErrorDetails = $"Multiple clients for Company Id {companyId} are associated with reference number {clientId}, please use Client Id to complete this request", ExceptionMessage = ex.Message });
                    }

                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Unable to location client by ReferenceNumber {clientId} and Company Id {companyId}");
                    }
                }
                else
                {
                    resultById = auth.FilterQuery(db.Clients.Where(opt => opt.Id == clientId),
                        yardId).FirstOrDefault();
                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Client ID {clientId} does not exist");
                    }
                }

                // All fields are overwritten from the request first. Validate then checks the
                // replaced values before anything is saved.
                resultById.ReplaceAllFields(clientRequest, db);
                resultById.Validate(db);

                db.SaveChanges(auth, yardId);

                rslt = new APIModels.Response.ClientView(resultById);
            }

            return Ok(rslt);
        }


        /// <summary>
        /// Create a new client
        /// </summary>
        [ProducesResponseType(typeof(PelraRio.APIModels.Response.ClientView), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpPost]
        public async Task<IActionResult> PostClientAsync([FromRoute] int yardId,
            [FromBody] APIModels.Response.ClientView clientRequest)
        {
            // Requires Create permission on the Clients table.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Create);

            // Unlike the list action, invalid input is wrapped in an ErrorResultView.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            using (var db = _ixdero.CreateW8Context(yardId, false))
            {
                // The order of steps matters: convert to an entity, fill defaults, validate, add,
                // then save. Defaults must be set before Validate checks the entity.
                var result = clientRequest.ToDbModel();
                result.SetDefaultValues(db);
                result.Validate(db);

                db.Clients.Add(result);
                db.SaveChanges(auth, yardId);

                // result.Id is read after SaveChanges to build the Location URL. The response view
                // is built before the using block disposes the context.
                return Created($"/api/Telretia/v2/{yardId}/Clients/{result.Id}", new PelraRio.APIModels.Response.ClientView(result));
            }
        }


        /// <param name="companyId">Optional company Id. When provided the clientId becomes the client's ref number.</param>
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), StatusCodes.Status403Forbidden)]
        [HttpDelete("{clientId}")]
        public async Task<IActionResult> DeleteClient([FromRoute] int yardId, [FromRoute] int clientId, [FromQuery] int? companyId = null)
        {
            // Requires Delete permission on the Clients table.
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request, yardId, typeof(SQL.Databases.WeighingSystem.Clients), AuthTablePermissions.Delete);

            using (var db = _ixdero.CreateW8Context(yardId, false))
            {

                SQL.Databases.WeighingSystem.Clients resultById = null;


                // Same two lookup paths as patch and put. Only the company and RefNo path excludes
                // rows already marked deleted.
                if (companyId.HasValue)
                {
                    try
                    {
                        resultById = auth.FilterQuery(db.Clients.Where(opt => opt.RefNo == clientId && opt.CompanyId == companyId && opt.RecordDeleted == false),
                            yardId).SingleOrDefault();
                    }
                    catch (Exception ex)
                    {
                        return BadRequest(new ErrorResultView() { ErrorReason = "Multiple entities match conditions", ErrorDetails = $"Multiple clients for Company Id {companyId} are associated with reference number {clientId}, please use Client Id to complete this request", ExceptionMessage = ex.Message });
                    }

                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Unable to location client by ReferenceNumber {clientId} and Company Id {companyId}");
                    }
                }
                else
                {
                    resultById = auth.FilterQuery(db.Clients.Where(opt => opt.Id == clientId),
                        yardId).FirstOrDefault();
                    if (resultById == null)
                    {
                        throw new EntityNotFoundException($"Client ID {clientId} does not exist");
                    }
                }

                // The entity's own Delete method decides how the row is removed. SaveChanges with
                // auth and yardId then persists it, and the action answers 204 with no body.
                resultById.Delete();

                db.SaveChanges(auth, yardId);
            }

            return NoContent();
        }
    }
}
