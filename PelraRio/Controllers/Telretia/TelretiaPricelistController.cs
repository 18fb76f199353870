/*
 * Exposes yard-scoped HTTP endpoints to read, number, create, update, link, unlink and soft-delete
 * price lists and their detail rows. Each action first calls Authorize on the shared
 * TelretiaAuthorization instance. It then opens a WeighingSystemContext chosen by the yard id,
 * which the using block disposes when the action ends. The list read hides rows flagged
 * RecordDeleted and trims the query to the caller's row permissions, and the delete action sets
 * RecordDeleted instead of removing rows. Both PUT actions reload stored version, creation time
 * and company before saving, and turn a concurrency failure into not-found when the row has
 * vanished.
 */
using PelraRio.APIModels;
using PelraRio.APIModels.Request;
using PelraRio.Common;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace PelraRio.Controllers.Telretia
{

    /// <summary>
    /// All actions share the api/telretia/v1/pricelist/ prefix and appear under the TelretiaV1
    /// group in the API explorer. FormatFilter lets a format value in the route or query pick the
    /// output formatter.
    /// </summary>
    [FormatFilter]
    [Route("api/telretia/v1/pricelist/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaPricelistController : Controller
    {
        /// <summary>
        /// Built from the settings-security context and used by every action before the yard
        /// database is opened. The result of Authorize is kept for object-level checks and for
        /// trimming queries.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// The security context arrives through dependency injection. The weighing database is not
        /// injected, because it depends on the yard id of each request.
        /// </summary>
        public TelretiaPricelistController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx);
        }

        /// <summary>
        /// Takes the highest RefNo among all price lists and adds one. The cast to int? makes Max
        /// return null on an empty table, so ?? gives 0 and the first number is 1. Example: stored
        /// RefNos 3, 7 and 5 give 8. The yard is fixed by the context passed in.
        /// </summary>
        private int NextRefNo(int yardId, WeighingSystemContext _context)
        {
            return ((from m in _context.PriceLists
                    select (int?)m.RefNo).Max() ?? 0) + 1;
        }

        /// <summary>
        /// Gets multiple price lists by optional filters
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <param name="pricelistid">Optional Pricelist Id</param>
        /// <param name="name">Optional Pricelist Name</param>
        /// <param name="clientid">Optional Client Id</param>
        /// <param name="projectid">Optional Project Id</param>
        /// <param name="editedDate">Optional timestamp. Only returns price lists that were changed since the provided date.</param>
        /// <param name="departmentId">Optional Department Id</param>
        [Route("{yardid}")]
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> GetPricelist(int yardid, [FromQuery] int pricelistid,
            [FromQuery] string name, [FromQuery] int clientid, [FromQuery] int projectid,
            [FromQuery] DateTime editedDate, [FromQuery] int? departmentId=null)
        {
            //Check token and permissions
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(PriceLists), AuthTablePermissions.Read);

            // A query value that fails to bind, such as a non-numeric clientid, ends the request
            // with 400 and the model state before any yard database is opened.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // One context per request, selected by the yard id and disposed when the block ends.
            // The query below is therefore fully materialized inside the block.
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // An absent editedDate binds to DateTime.MinValue. It is replaced by a fixed early
                // cutoff, so the RecordEdited >= filter below admits every list edited after that
                // cutoff.
                if (editedDate == DateTime.MinValue)
                    editedDate = Convert.ToDateTime("1973-12-31");
                
                // The second Include restarts from PriceListDetails so that both Product and
                // ProductGroup are loaded. The query stays an IQueryable, so every optional filter
                // below composes into one SQL statement, and deleted lists are excluded from the
                // start.
                var pricelists = _context.PriceLists.Include(opt => opt.PriceListDetails)
                    .ThenInclude(opt => opt.Product).Include(opt => opt.PriceListDetails).ThenInclude(opt => opt.ProductGroup)
                    .Where(opt => opt.RecordDeleted == false && opt.RecordEdited >= editedDate);

                // Unbound int query values default to 0, so 0 means no filter here and for
                // clientid and projectid. A list with Id 0 therefore cannot be selected by id.
                if (pricelistid != 0)
                {
                    pricelists = pricelists.Where(m => m.Id == pricelistid);
                }

                if (!string.IsNullOrEmpty(name))
                {
                    pricelists = pricelists.Where(m => m.Name == name);
                }

                if (clientid != 0)
                {
                    // Keeps the list that the given client points at through PriceListId,
                    // translated as an EXISTS subquery. If the client has no list, or does not
                    // exist, the result is empty.
                    pricelists = pricelists.Where(m => _context.Clients.Any(c => c.Id == clientid && c.PriceListId == m.Id));
                }

                if (projectid != 0)
                {
                    pricelists = pricelists.Where(m => _context.Projects.Any(p => p.Id == projectid && p.PriceListId == m.Id));
                }
                
                // Unlike the int filters, the department filter uses a nullable, so department 0
                // is still filtered on. It keeps the union of the department's own list and every
                // list that has a detail row tagged with that department.
                if (departmentId.HasValue)
                {
                    // Collected in memory. Example: department 4 with PriceListId 10, plus detail
                    // rows in list 12 twice, gives 10, 12, 12. The duplicate does not matter for
                    // Contains.
                    List<int> priceListIds = new List<int>();

                    //Department specific PL
                    int? departmentPriceListId = _context.Departments.FirstOrDefault(opt => opt.Id == departmentId)?.PriceListId;
                    
                    // Null both when no department has this id and when the department has no
                    // list. Either way, only the detail-level ids count, and an empty id list
                    // makes the response empty.
                    if (departmentPriceListId.HasValue)
                    {
                        priceListIds.Add(departmentPriceListId.Value);
                    }

                    //Product specific PL for this department
                    priceListIds.AddRange(_context.PriceListDetails.Where(opt =>
                            opt.DepartmentId.HasValue && opt.DepartmentId == departmentId).Select(opt => opt.PriceListId)
                        .ToList());

                    // EF translates Contains on the local list into an IN clause. The permission
                    // trim that follows narrows the query further to rows the caller may read.
                    pricelists = pricelists.Where(opt => priceListIds.Contains(opt.Id));
                }

                //Trim query to only include what the key (Id) has read permissions for.
                pricelists = authResult.FilterQuery<PriceLists>(pricelists,yardid);
                
                // The projection runs in the database. Detail rows are filtered after projection
                // with != true, so a null RecordDeleted is still included, and a null list Name
                // becomes an empty string. ToList materializes the rows, and OrderBy then sorts
                // them in memory by RecordEdited, oldest first.
                var data = pricelists.Select( pl=> new           
                {
                    pl.Id,
                    pl.RecordCreated,
                    pl.RecordDeleted,
                    pl.RecordEdited,
                    pl.RefNo,
                    Name = pl.Name == null ? string.Empty : pl.Name,
                    pl.Remarks,
                PriceListDetails = pl.PriceListDetails.Select(x=> new{
                    x.Id,
                    x.RecordDeleted,
                    x.RecordEdited,
                    x.ProductId,
                    Name = x.Product.Name,
                    ProductGroup = x.ProductGroup == null ? string.Empty : x.ProductGroup.Name,
                    x.Type,
                    x.Value
                    }).Where(opt=> opt.RecordDeleted != true)}
                ).ToList().OrderBy(opt => opt.RecordEdited);

                // Returns 200 with an array, which is empty when nothing matches. This action has
                // no not-found response.
                return Ok(data);
            }

        }

        /// <summary>
        /// Returns the next reference number for price lists
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <returns>The next reference number. Returns an int.</returns>
        [Route("{yardid}/nextrefno")]
        [HttpGet]
        [ProducesResponseType(typeof(int), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetNextRefNo(int yardid)
        {
            //Check token and permissions
            var authResult = _authSvc.Authorize(this.Request, yardid);
            
            // A separate context for the same yard. This action passes no table type or permission
            // to Authorize.
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // Same computation as NextRefNo: it counts every list, including those flagged
                // RecordDeleted, and stores nothing. The value is only a preview, and
                // PostPricelist computes its own number when saving.
                var nextrefno = ((from m in _context.PriceLists
                        select (int?)m.RefNo).Max() ?? 0) + 1;
                return Ok(nextrefno);
            }
        }

        /// <summary>
        /// Removes the price list link from a client and/or a project.
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <param name="pricelistid">The pricelist Id</param>
        /// <param name="clientid">Optional Client Id</param>
        /// <param name="projectid">Optional Project Id</param>
        /// <returns>A 200 Http result if successful. Returns a 404 Http error if the entity is not found.</returns>
        [Route("{yardid}/link/{pricelistid}")]
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> RemoveLink([FromRoute] int yardid, [FromRoute] int pricelistid, [FromQuery] int clientid, [FromQuery] int projectid)
        {
            //Check token and permissions
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(PriceLists), AuthTablePermissions.Update);

            // Client and project are handled independently, and either or both may be given. Each
            // one that is given is saved on its own, so a client unlink stays saved even if the
            // project step then throws.
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                if (clientid != 0)
                {
                    // Single throws when no client has this id. A missing client therefore
                    // surfaces as that exception rather than as a null result.
                    Clients client = _context.Clients.Where(m => m.Id == clientid).Single();
                    if (client != null)
                    {
                        // The update check targets the list the client currently points at. A
                        // client with no linked list skips the check and is simply saved with a
                        // null link.
                        if (client.PriceListId.HasValue)
                        {
                            int linkedPriceListId = client.PriceListId.Value;
                            var linkedPriceList = _context.PriceLists.SingleOrDefault(m => m.Id == linkedPriceListId);
                            // When the linked list row no longer exists, the object check is
                            // skipped and the link is still cleared.
                            if (linkedPriceList != null && authResult.HasObjectPermission(linkedPriceList, AuthTablePermissions.Update, yardid) == false)
                            {
                                throw new InsufficientPermissionsException("User does not have update permissions for this entity");
                            }
                        }
                        // Both the foreign key and the navigation are cleared, so a loaded
                        // navigation cannot put the old key back when changes are detected.
                        client.PriceListId = null;
                        client.PriceList = null;
                        _context.SaveChanges();
                    }
                }
                // Same steps as the client branch, applied to the project's link.
                if (projectid != 0)
                {
                    // Single throws when no project has this id.
                    Projects project = _context.Projects.Where(m => m.Id == projectid).Single();
                    if (project != null)
                    {
                        if (project.PriceListId.HasValue)
                        {
                            int linkedPriceListId = project.PriceListId.Value;
                            var linkedPriceList = _context.PriceLists.SingleOrDefault(m => m.Id == linkedPriceListId);
                            if (linkedPriceList != null && authResult.HasObjectPermission(linkedPriceList, AuthTablePermissions.Update, yardid) == false)
                            {
                                throw new InsufficientPermissionsException("User does not have update permissions for this entity");
                            }
                        }
                        project.PriceListId = null;
                        project.PriceList = null;
                        _context.SaveChanges();
                    }
                }

                // Reached after both branches, so it fires only when neither id was supplied and
                // nothing was changed. This is the not-found case the summary describes.
                if (clientid == 0 && projectid == 0)
                {
                    throw new EntityNotFoundException();
                }

            }

            // Returns an empty 200 after the context is disposed, whichever links were cleared.
            return Ok();
        }

        /// <summary>
        /// Creates a new price list
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <param name="pricelists">The price list entity</param>
        /// <returns>A 201 http result containing the new entity</returns>
        [Route("{yardid}")]
        [HttpPost]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PostPricelist(int yardid, [FromBody] PriceLists pricelists)
        {

            //You need Create on a Junction table to create new entities
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(ClientsProjectsPriceLists), AuthTablePermissions.Create);

            // Authorization above asks for Create on the client-project-pricelist junction type
            // rather than on PriceLists. The object check below then tests the new entity itself.
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // Overwrites any CompanyId sent in the body.
                pricelists.CompanyId = 1; //Default the company Id to 1
                // Overwrites any RefNo sent in the body with max+1. It is assigned before the
                // object check, so the check sees the final values.
                pricelists.RefNo = NextRefNo(yardid, _context);
                
                //Object based check
                if (authResult.HasObjectPermission(pricelists, AuthTablePermissions.Create, yardid) == false)
                {
                    // Thrown before Add, so nothing is tracked or saved when the object check
                    // fails.
                    throw new InsufficientPermissionsException("User does not have create permissions for this entity");
                }
                
                _context.PriceLists.Add(pricelists);
                // Body-supplied child collections attached to the entity are added along with it.
                await _context.SaveChangesAsync();
            }
            // Returns 201 with the entity as saved. Unlike the other actions, it has no anonymous
            // projection.
            return StatusCode(201, pricelists);
        }

        /// <summary>
        /// Updates and existing price list
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <param name="priceList">The price list entity</param>
        /// <returns>A 201 http result containing the updated entity</returns>
        [Route("{yardid}/")]
        [HttpPut]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PutPricelist(int yardid, [FromBody] IW8PriceListRequest priceList)
        {
            // The list id comes from the body, not the route. Only type-level update permission is
            // checked before loading.
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(PriceLists), AuthTablePermissions.Update);

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // Loads every detail row, including ones already flagged deleted, so the edit loop
                // can find any id in memory. Null means not found, which is raised after the
                // update block.
                var pricelist = _context.PriceLists.Include(opt => opt.PriceListDetails).Where(m => m.Id == priceList.Id).SingleOrDefault();
                
                if (pricelist != null)
                {
                    // Stamped in UTC here. The reload step below overwrites it with local time
                    // whenever the database row is found.
                    pricelist.RecordEdited = DateTime.UtcNow;
                    // Null or empty strings mean leave the value unchanged, so Name and Remarks
                    // cannot be cleared through this action.
                    if (!string.IsNullOrEmpty(priceList.Name))
                    {
                        pricelist.Name = priceList.Name;
                    }

                    // RefNo is nullable in the request, so an omitted value keeps the stored
                    // number.
                    if (priceList.RefNo != null)
                    {
                        pricelist.RefNo = priceList.RefNo.Value;
                    }

                    if (!string.IsNullOrEmpty(priceList.Remarks))
                    {
                        pricelist.Remarks = priceList.Remarks;
                    }

                    // A null detail array leaves the details untouched. An empty array flags every
                    // existing detail deleted, because no ids are kept. Example: stored rows 5, 6
                    // and 7, and a request with id 6 plus one row without id, give 5 and 7
                    // deleted, 6 edited, and one new row.
                    if (priceList.PriceListDetails != null)
                    {
                        //Handling delete of price list details
                        var requestDetailIds =
                            priceList.PriceListDetails.Where((opt) => opt.Id.HasValue).Select(opt => opt.Id.Value)
                                .ToList();
                        // Evaluated lazily over the in-memory collection during the foreach.
                        // Setting RecordDeleted does not change which rows match.
                        var beforeList = pricelist.PriceListDetails.Where(plDetail =>
                            !requestDetailIds.Contains(plDetail.Id));
                        // Only existing rows whose ids are absent from the request are flagged.
                        // Rows named in the request keep their current RecordDeleted value.
                        foreach (var priceListDetail in beforeList)
                        {
                            priceListDetail.RecordDeleted = true;
                        }

                        //Handling new and edited
                        foreach (var plDetail in priceList.PriceListDetails)
                        {
                            //Check for edits
                            if (plDetail.Id != null && plDetail.Id != 0)
                            {
                                // Searches this list's loaded details. Because the id is in
                                // requestDetailIds, the deletion pass above did not flag this row.
                                var existingRecord = pricelist.PriceListDetails.FirstOrDefault((opt) => opt.Id == plDetail.Id);
                                // Detail edits use local time, while the list was first stamped
                                // with UtcNow.
                                existingRecord.RecordEdited = DateTime.Now;

                                // Each nullable field left out of the request keeps its stored
                                // value.
                                if (plDetail.ProductId != null)
                                {
                                    existingRecord.ProductId = plDetail.ProductId;
                                }

                                if (plDetail.Value != null)
                                {
                                    existingRecord.Value = plDetail.Value.Value;
                                }

                                if (plDetail.DepartmentId != null)
                                {
                                    existingRecord.DepartmentId = plDetail.DepartmentId;
                                }

                                if (plDetail.ProductGroupId != null)
                                {
                                    existingRecord.ProductGroupId = plDetail.ProductGroupId;
                                }

                                // Type is the exception: when it is omitted, it is reset to 1
                                // instead of being kept.
                                if (plDetail.Type != null)
                                {
                                    existingRecord.Type = plDetail.Type.Value;
                                }
                                else
                                {
                                    existingRecord.Type = 1;
                                }

                                // Skips the create path for this request row.
                                continue;
                            }

                            //if ProductId is null, it's an invalid record.
                            if (plDetail.ProductId != null)
                            {
                                // Reached for rows with no id or id 0. Only rows with a ProductId
                                // get here; others are dropped without an error.
                                PriceListDetails newPriceListDetail = new PriceListDetails();
                                // ??= writes UtcNow into the request object when it is null, then
                                // copies the same value to the new row.
                                newPriceListDetail.RecordCreated = plDetail.RecordCreated ??= DateTime.UtcNow;
                                newPriceListDetail.ProductId = plDetail.ProductId;
                                if (plDetail.Value != null)
                                {
                                    newPriceListDetail.Value = plDetail.Value.Value;
                                }
                                // Ties the new row to the loaded list's id. It is saved together
                                // with the list by the SaveChanges call below.
                                newPriceListDetail.PriceListId = pricelist.Id;

                                if (plDetail.DepartmentId != null)
                                {
                                    newPriceListDetail.DepartmentId = plDetail.DepartmentId;
                                }

                                if (plDetail.ProductGroupId != null)
                                {
                                    newPriceListDetail.ProductGroupId = plDetail.ProductGroupId;
                                }

                                if (plDetail.Type != null)
                                {
                                    newPriceListDetail.Type = plDetail.Type.Value;
                                }
                                else
                                {
                                    // New rows without a Type get 1, matching the edit path.
                                    newPriceListDetail.Type = 1;
                                }


                                _context.PriceListDetails.Add(newPriceListDetail);
                            }
                        }

                    }
                }

                // Checked after the update block, because a null list skips that whole block.
                if (pricelist == null)
                {
                    throw new EntityNotFoundException();
                }

                //Get database object
                var dbObject = _context.Entry(pricelist).GetDatabaseValues();
                // GetDatabaseValues reads the row's current stored values. It returns null if the
                // row has been removed since loading, and then the copy below is skipped.
                PriceLists hasDbObject = null;
                if (dbObject != null)
                {
                    hasDbObject = (PriceLists) dbObject.ToObject();
                    // Copies the stored version, creation time and company onto the tracked
                    // entity. RecordDeleted is forced to false, so updating a soft-deleted list
                    // restores it.
                    pricelist.RecordVersion = hasDbObject.RecordVersion; //set record version...
                    pricelist.RecordCreated = hasDbObject.RecordCreated;
                    pricelist.CompanyId = hasDbObject.CompanyId;
                    pricelist.RecordDeleted = false;
                    pricelist.RecordEdited = DateTime.Now;
                }

                _context.Entry(pricelist).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(pricelist).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(pricelist).Property(o => o.Id).IsModified = false;
                // Marks the list row as modified, so it is written even when no scalar value
                // changed.
                _context.Entry(pricelist).State = EntityState.Modified;
                try
                {
                    // Saves through the context's overload that takes the authorization result and
                    // yard id. Detail edits and new details go in the same save.
                    _context.SaveChanges(authResult, yardid);
                }
                catch (DbUpdateConcurrencyException)
                {
                    // Checks with a fresh context. If the row is gone, the failure becomes
                    // not-found; otherwise the concurrency exception is rethrown as is.
                    if (!PriceListsExists(pricelist.Id, yardid))
                    {
                        throw new EntityNotFoundException();
                    }
                    else
                    {
                        throw;
                    }
                }

                //Return data
                var data = new List<object>();
                // Built from tracked objects, not re-queried. Unlike GetPricelist, details flagged
                // deleted in this request are still listed with RecordDeleted true. Product?.Name
                // guards rows whose Product is not loaded, such as new ones.
                data.Add(new
                {
                    pricelist.Id,
                    pricelist.RecordCreated,
                    pricelist.RecordDeleted,
                    pricelist.RecordEdited,
                    pricelist.RefNo,
                    Name = pricelist.Name == null ? string.Empty : pricelist.Name,
                    pricelist.Remarks,
                    PriceListDetails = pricelist.PriceListDetails.Select(x => new
                    {
                        x.Id,
                        x.RecordDeleted,
                        x.RecordEdited,
                        x.ProductId,
                        Name = x.Product?.Name,
                        ProductGroup = x.ProductGroup == null ? string.Empty : x.ProductGroup.Name,
                        x.Type,
                        x.Value
                    })
                });
                // Wraps the single item as { data: [ ... ] } and returns 201, even though this is
                // an update.
                return StatusCode(201, new { data });
            }
        }

        /// <summary>
        /// Updates an existing price list, or adds an override (depending on the use case)
        /// </summary>
        /// <param name="yardid">The Yard Id</param>
        /// <param name="id">The price list id</param>
        /// <param name="clientid">The Client Id</param>
        /// <param name="projectid">The Project Id</param>
        /// <param name="detailid">Optional detail record Id</param>
        /// <param name="detail">The price list detail</param>
        /// <returns>A 201 http result containing the updated entity</returns>
        [Route("{yardid}/{id}")]
        [HttpPut]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> PutPricelistDetail(int yardid, [FromRoute] int id, [FromQuery] int clientid, [FromQuery] int projectid, [FromQuery] int detailid, [FromBody] PriceListDetails[] detail)
        {
            // Only type-level update permission is checked in this action.
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(PriceLists), AuthTablePermissions.Update);

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // Single throws before any change when no list has the route id.
                PriceLists pricelists = _context.PriceLists.Where(m => m.Id == id).Single();

                // With detailid 0, every body element is added as a new row under this list, with
                // DepartmentId forced to 1 and PriceListId set from the route list.
                if (detailid == 0 && detail != null)
                {
                    foreach (var priceListTest in detail)
                    {
                        priceListTest.DepartmentId = 1; //Default to id 1 since there is no department input.
                        priceListTest.PriceListId = pricelists.Id;
                        _context.PriceListDetails.Add(priceListTest);
                    }

                }

                else if (detailid != 0)
                {
                    // Single throws when no detail has this id.
                    PriceListDetails pricelistdetails = _context.PriceListDetails.Where(m => m.Id == detailid).Single();

                    // Every body element overwrites the same row in turn, so the last element
                    // wins. Example: two elements with Value 5 and then 8 leave 8. DepartmentId is
                    // again forced to 1.
                    foreach (var priceListTest in detail)
                    {
                        pricelistdetails.DepartmentId = 1; //Default to id 1 since there is no department input.
                        pricelistdetails.ProductGroupId = priceListTest.ProductGroupId;
                        pricelistdetails.ProductId = priceListTest.ProductId;
                        pricelistdetails.Type = priceListTest.Type;
                        pricelistdetails.Value = priceListTest.Value;
                        _context.PriceListDetails.Update(pricelistdetails);
                    }
                }



                // Same reload as in PutPricelist: stored version, creation time and company are
                // copied back, and the list is un-deleted and stamped with local time.
                var dbObject = _context.Entry(pricelists).GetDatabaseValues();
                PriceLists hasDbObject = null;
                if (dbObject != null)
                {
                    hasDbObject = (PriceLists)dbObject.ToObject();
                    pricelists.RecordVersion = hasDbObject.RecordVersion; //set record version...
                    pricelists.RecordCreated = hasDbObject.RecordCreated;
                    pricelists.CompanyId = hasDbObject.CompanyId;
                    pricelists.RecordDeleted = false;
                    pricelists.RecordEdited = DateTime.Now;
                }

                _context.Entry(pricelists).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(pricelists).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(pricelists).Property(o => o.Id).IsModified = false;
                // Marks the list row as modified, so it is written along with the detail changes.
                _context.Entry(pricelists).State = EntityState.Modified;
                try
                {
                    // Detail changes are saved with the list first. The client and project links
                    // follow inside the same try, so a concurrency failure there goes through the
                    // same catch.
                    _context.SaveChanges(authResult, yardid);
                    if (clientid != 0)
                    {
                        Clients client = _context.Clients.Where(m => m.Id == clientid).Single();
                        if (client != null)
                        {
                            // Points the client at this list, replacing any earlier link. Foreign
                            // key and navigation are set together.
                            client.PriceListId = id;
                            client.PriceList = pricelists;
                            _context.SaveChanges();
                        }
                    }
                    if (projectid != 0)
                    {
                        // Single throws when no project has this id. The list and detail changes
                        // saved above remain in place.
                        Projects project = _context.Projects.Where(m => m.Id == projectid).Single();
                        if (project != null)
                        {
                            project.PriceListId = id;
                            project.PriceList = pricelists;
                            _context.SaveChanges();
                        }
                    }
                }
                catch (DbUpdateConcurrencyException)
                {
                    // Same recheck as in PutPricelist, using a fresh context.
                    if (!PriceListsExists(pricelists.Id, yardid))
                    {
                        throw new EntityNotFoundException();
                    }
                    else
                    {
                        throw;
                    }
                }

                //Return data
                var data = _context.PriceLists.Select(pl => new
                {
                    pl.Id,
                    pl.RecordCreated,
                    pl.RecordDeleted,
                    pl.RecordEdited,
                    pl.RefNo,
                    Name = pl.Name == null ? string.Empty : pl.Name,
                    pl.Remarks,
                    PriceListDetails = pl.PriceListDetails.Select(x => new
                    {
                        x.Id,
                        x.RecordDeleted,
                        x.RecordEdited,
                        x.ProductId,
                        Name = x.Product.Name,
                        ProductGroup = x.ProductGroup == null ? string.Empty : x.ProductGroup.Name,
                        x.Type,
                        x.Value
                    }).Where(opt => opt.RecordDeleted != true)
                }).Where(pl => pl.Id == id).ToList();
                // The response is re-queried from the database for this list id, leaving out
                // details flagged deleted. It is returned as { data: [ ... ] } with 201.
                return StatusCode(201, new { data });
            }
        }

        /// <summary>
        /// Deletes a price list, or a single detail record of it
        /// </summary>
        /// <param name="yardid">The Yard id</param>
        /// <param name="id">The price list id</param>
        /// <param name="detailid">The optional detail Id, if empty, the full price list will be deleted.</param>
        /// <returns>A 200 http result containing the deleted entity. Returns a 404 Http error if the entity is not found.</returns>
        [Route("{yardid}/{id}")]
        [HttpDelete]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> DeletePricelist([FromRoute] int yardid, [FromRoute] int id, [FromQuery] int detailid)
        {
            //Check token and permissions
            var authResult = _authSvc.Authorize(this.Request, yardid, typeof(PriceLists), AuthTablePermissions.Delete);

            // Rejects a detailid that fails to bind before any database work.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // A nonzero detailid deletes only that detail. The route id is not consulted in
                // this branch, and the parent is found from the detail's PriceListId.
                if (detailid != 0)
                {
                    var pricelistdetails = await _context.PriceListDetails.SingleOrDefaultAsync(m => m.Id == detailid);

                    if (pricelistdetails == null)
                    {
                        return NotFound();
                    }

                    int parentPriceListId = pricelistdetails.PriceListId;
                    var parentPriceList = await _context.PriceLists.SingleOrDefaultAsync(m => m.Id == parentPriceListId);
                    // Object-level delete permission is tested against the parent list. If the
                    // parent row is missing, the check is skipped.
                    if (parentPriceList != null && authResult.HasObjectPermission(parentPriceList, AuthTablePermissions.Delete, yardid) == false)
                    {
                        throw new InsufficientPermissionsException("User does not have delete permissions for this entity");
                    }

                    // Soft delete: the row stays in the table, and the list projections hide it
                    // through their RecordDeleted filters.
                    pricelistdetails.RecordDeleted = true;
                    _context.PriceListDetails.Update(pricelistdetails);
                    await _context.SaveChangesAsync();
                    // Returns the detail with RecordDeleted now true.
                    return Ok(pricelistdetails);
                }
                else
                {
                    var pricelist = await _context.PriceLists.SingleOrDefaultAsync(m => m.Id == id);
                    if (pricelist == null)
                    {
                        return NotFound();
                    }
                    // Object-level check on the list itself, made after the not-found check, so a
                    // missing list answers 404 before any permission error.
                    if (authResult.HasObjectPermission(pricelist, AuthTablePermissions.Delete, yardid) == false)
                    {
                        throw new InsufficientPermissionsException("User does not have delete permissions for this entity");
                    }
                    // Only the list is flagged. Its details keep their own flags, and GetPricelist
                    // hides them anyway because the parent list is excluded.
                    pricelist.RecordDeleted = true;
                    _context.PriceLists.Update(pricelist);
                    await _context.SaveChangesAsync();
                    return Ok(pricelist);
                }
            }
        }

        #region Helper Functions

        /// <summary>
        /// Opens its own context for the yard, so the check reads the database directly and is not
        /// affected by the caller's tracked changes.
        /// </summary>
        private bool PriceListsExists(int id, int yardid)
        {
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                return _context.PriceLists.Any(e => e.Id == id);
            }
        }
        #endregion
    }
}
