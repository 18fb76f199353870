/*
 * Reads and writes price lists and their detail rows in a per-yard database, where yardid selects
 * the database through DBAccess().GetContext and each action opens and disposes its own context.
 * Reads project each list with its nested details into an anonymous shape, and both PUT actions
 * return that same shape. Updates copy the server-owned audit fields from the stored row before
 * marking the list modified. PutPricelistDetail can also point a client or project at the list,
 * and RemoveLink clears those pointers. Deletes are soft and only set RecordDeleted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Torrinix.v1
{
    /// <summary>
    /// Torrinix pricelist
    /// </summary>
    [FormatFilter]
    [Route("api/torrinix/v1/pricelist/")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TorrinixPricelistController : Controller
    {
        /// <summary>
        /// Get pricelist
        /// </summary>
        /// <param name="pricelistid">
        /// int - price list id
        /// </param>
        /// <param name="name">
        /// string - name
        /// </param>
        /// <param name="clientid">
        /// int - client id
        /// </param>
        /// <param name="projectid">
        /// int - project id
        /// </param>
        /// <param name="editedDate">
        /// datetime - if passed then only the records that changed after this date will be returned
        /// </param>
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetPricelist(int yardid, [FromQuery] int pricelistid, [FromQuery] string name, [FromQuery] int clientid, [FromQuery] int projectid, [FromQuery] DateTime editedDate)
        {
            // Binding failures on the int and DateTime query values are recorded in ModelState, so
            // a malformed value such as pricelistid=abc is returned as 400 with the errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // An omitted editedDate binds to DateTime.MinValue, so it is replaced with a fixed
            // early date that gives the RecordEdited filter below a concrete lower bound.
            if (editedDate == DateTime.MinValue)
                editedDate = Convert.ToDateTime("1973-12-31");
            // The context is disposed when this block ends, so every query is materialised with
            // ToList inside it.
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Each list carries its details through a correlated query on PriceListId. A null
                // list name or missing product group becomes an empty string. Soft-deleted lists
                // and lists last edited before editedDate are dropped, and the rest are ordered by
                // creation. Detail rows are not filtered, so soft-deleted details come back with
                // RecordDeleted true.
                var pricelists = _context.PriceLists
                .Select(pl => new
                {
                    pl.Id,
                    pl.RecordCreated,
                    pl.RecordDeleted,
                    pl.RecordEdited,
                    pl.RefNo,
                    Name = pl.Name == null ? String.Empty : pl.Name,
                    pl.Remarks,
                    PriceListDetails = _context.PriceListDetails.Where(m => m.PriceListId == pl.Id).Select(x => new
                    {
                        x.Id,
                        x.RecordDeleted,
                        x.RecordEdited,
                        x.ProductId,
                        x.Product.Name,
                        ProductGroup = x.ProductGroup == null ? String.Empty : x.ProductGroup.Name,
                        x.Type,
                        x.Value
                    }).ToList()
                }).Where(pl => pl.RecordDeleted == false && pl.RecordEdited >= editedDate).OrderBy(pl => pl.RecordCreated).ToList();

                // These filters run in memory after the database query, and a zero id or empty
                // name means no filter. They combine, so pricelistid=5&name=A keeps only a list
                // whose Id is 5 and whose Name is exactly "A".
                if (pricelistid != 0)
                    pricelists = pricelists.Where(m=> m.Id == pricelistid).ToList();

                // C# string equality is ordinal and case-sensitive, so "a" does not match a list
                // named "A".
                if (!string.IsNullOrEmpty(name))
                    pricelists = pricelists.Where(m => m.Name == name).ToList();

                if (pricelists == null)
                {
                    return NotFound();
                }

                // When nothing matches, the response is 200 with an empty array.
                return Ok(pricelists);
            }
        }

        /// <summary>
        /// Next reference number for pricelist for this yard.
        /// </summary>
        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            var refNo = 0;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Casting to int? makes Max return null on an empty table instead of throwing, so
                // ?? 0 then +1 yields 1. If the highest RefNo is 41, the result is 42. The number
                // is only computed here and is not stored.
                refNo = (_context.PriceLists.Max(m => (int?)m.RefNo) ?? 0) + 1;
            }
            return refNo;
        }

        /// <summary>
        /// Update a pricelist
        /// </summary>
        /// <param name="yardid">
        /// int - yardid
        /// </param>
        /// <param name="pricelist">
        /// PriceLists object
        /// </param>
        /// <returns>
        /// PriceLists object
        /// </returns>
        [HttpPut("{yardid}")]
        public async Task<IActionResult> PutPricelist(int yardid, [FromBody] PriceLists pricelist)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // GetDatabaseValues queries the row whose key matches the incoming object and
                // yields null when no such row exists.
                var original = _context.Entry(pricelist).GetDatabaseValues();
                PriceLists originalvalues = null;
                if (original != null)
                {
                    // RecordVersion, RecordCreated and CompanyId are taken from the stored row, so
                    // body values for them are ignored. RecordDeleted is reset, so a PUT restores
                    // a soft-deleted list. RecordEdited gets the local time, which is what
                    // GetPricelist's editedDate filter compares against.
                    originalvalues = (PriceLists)original.ToObject();

                    pricelist.RecordVersion = originalvalues.RecordVersion;
                    pricelist.RecordCreated = originalvalues.RecordCreated;
                    pricelist.CompanyId = originalvalues.CompanyId;

                    pricelist.RecordDeleted = false;
                    pricelist.RecordEdited = DateTime.Now;
                }

                // RecordCreated, RecordVersion and Id are the columns this update is meant to
                // leave alone. Keep these flags in step with the copied fields above when that set
                // changes.
                _context.Entry(pricelist).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(pricelist).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(pricelist).Property(o => o.Id).IsModified = false;

                // The Modified state makes SaveChangesAsync issue an UPDATE keyed by the incoming
                // Id without first loading the row.
                _context.Entry(pricelist).State = EntityState.Modified;

                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // EF Core raises this exception when an update affects no row.
                    // PriceListsExists checks in a fresh context to tell a missing list, answered
                    // with 404, from a real conflict, which is rethrown.
                    if (!PriceListsExists(pricelist.Id, yardid))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }

                // Returns 201 with a Location built from GetPricelist and yardid. The body wraps
                // the re-queried list, matched on Id, in a pricelists array with the same shape
                // GetPricelist returns.
                return CreatedAtAction("GetPricelist", new { yardid }, new { pricelists = _context.PriceLists.Select(pl => new
                {
                    pl.Id,
                    pl.RecordCreated,
                    pl.RecordDeleted,
                    pl.RecordEdited,
                    pl.RefNo,
                    Name = pl.Name == null ? String.Empty : pl.Name,
                    pl.Remarks,
                    PriceListDetails = _context.PriceListDetails.Where(m => m.PriceListId == pl.Id).Select(x => new
                    {
                        x.Id,
                        x.RecordDeleted,
                        x.RecordEdited,
                        x.ProductId,
                        x.Product.Name,
                        ProductGroup = x.ProductGroup == null ? String.Empty : x.ProductGroup.Name,
                        x.Type,
                        x.Value
                    }).ToList()
                }).Where(pl => pl.Id == pricelist.Id).ToList() });
            }
        }

        /// <summary>
        /// Update a pricelist detail
        /// </summary>
        /// <param name="yardid">
        /// int - yardid
        /// </param>
        /// <param name="id">
        /// int - pricelist id
        /// </param>
        /// <param name="clientid">
        /// int - client id
        /// </param>
        /// <param name="projectid">
        /// int - project id
        /// </param>
        /// <param name="detailid">
        /// int - pricelist detail id
        /// </param>
        /// <param name="detail">
        /// pricelist detail object
        /// </param>
        /// <returns>
        /// object
        /// </returns>
        [HttpPut("{yardid}/{id}")]
        public async Task<IActionResult> PutPricelistDetail(int yardid, [FromRoute] int id, [FromQuery] int clientid, [FromQuery] int projectid, [FromQuery] int detailid, [FromBody] PriceListDetails[] detail)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Single throws when no list has this id, so an unknown id ends in an exception
                // rather than 404. The loaded list is tracked by this context.
                var pricelist = _context.PriceLists.Single(m => m.Id == id);
                // With detailid 0, every element of the body is inserted as a new detail of the
                // route's list, with DepartmentId fixed at 1.
                if (detailid == 0 && detail != null)
                {
                    foreach (var det in detail)
                    {
                        det.DepartmentId = 1;
                        det.PriceListId = pricelist.Id;
                        _context.PriceListDetails.Add(det);
                    }
                }
                else if (detailid != 0)
                {
                    // With a detail id, one existing row is overwritten from each element in turn,
                    // so the last element wins. For example, elements with Value 10 then 20 save
                    // 20.
                    var pl = _context.PriceListDetails.Single(m => m.Id == detailid);
                    foreach (var det in detail)
                    {
                        pl.DepartmentId = 1;
                        pl.ProductGroupId = det.ProductGroupId;
                        pl.ProductId = det.ProductId;
                        pl.Type = det.Type;
                        pl.Value = det.Value;
                        _context.PriceListDetails.Update(pl);
                    }
                }

                // Uses the same audit-field handling as PutPricelist. Here the header change and
                // the detail inserts or updates are written by one SaveChangesAsync.
                var original = _context.Entry(pricelist).GetDatabaseValues();
                PriceLists originalvalues = null;
                if (original != null)
                {
                    originalvalues = (PriceLists)original.ToObject();

                    pricelist.RecordVersion = originalvalues.RecordVersion;
                    pricelist.RecordCreated = originalvalues.RecordCreated;
                    pricelist.CompanyId = originalvalues.CompanyId;
                    pricelist.RecordDeleted = false;
                    pricelist.RecordEdited = DateTime.Now;
                }

                _context.Entry(pricelist).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(pricelist).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(pricelist).Property(o => o.Id).IsModified = false;
                _context.Entry(pricelist).State = EntityState.Modified;

                try
                {
                    // The client and project links are saved separately after this, so a failure
                    // there leaves the price list and detail changes already committed.
                    await _context.SaveChangesAsync();

                    //update client pricelist id
                    if(clientid != 0)
                    {
                        // Single throws when the client is missing. On success, both the foreign
                        // key and the navigation point at the tracked list.
                        var client = _context.Clients.Single(m => m.Id == clientid);
                        if(client != null)
                        {
                            client.PriceListId = id;
                            client.PriceList = pricelist;
                            _context.SaveChanges();
                        }
                    }
                    //update project pricelist id
                    if (projectid != 0)
                    {
                        // This works the same as the client step, so one call can link both a
                        // client and a project.
                        var project = _context.Projects.Single(m => m.Id == projectid);
                        if(project != null) 
                        {
                            project.PriceListId = id;
                            project.PriceList = pricelist;
                            _context.SaveChanges();
                        }
                    }
                }
                catch (DbUpdateConcurrencyException)
                {
                    if (!PriceListsExists(pricelist.Id, yardid))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }

                // The response is the same shape as PutPricelist's, filtered by the route id.
                return CreatedAtAction("GetPricelist", new { yardid }, new
                {
                    pricelists = _context.PriceLists.Select(pl => new
                {
                    pl.Id,
                    pl.RecordCreated,
                    pl.RecordDeleted,
                    pl.RecordEdited,
                    pl.RefNo,
                    Name = pl.Name == null ? String.Empty : pl.Name,
                    pl.Remarks,
                    PriceListDetails = _context.PriceListDetails.Where(m => m.PriceListId == pl.Id).Select(x => new
                    {
                        x.Id,
                        x.RecordDeleted,
                        x.RecordEdited,
                        x.ProductId,
                        x.Product.Name,
                        ProductGroup = x.ProductGroup == null ? String.Empty : x.ProductGroup.Name,
                        x.Type,
                        x.Value
                    }).ToList()
                }).Where(pl => pl.Id == id).ToList() });
            }
        }

        /// <summary>
        /// Update pricelist row to remove link
        /// </summary>
        /// <param name="yardid">
        /// int - yardid
        /// </param>
        /// <param name="pricelistid">
        /// pricelist id
        /// </param>
        [HttpGet("{yardid}/link/{pricelistid}")]
        public async Task<IActionResult> RemoveLink(int yardid, int pricelistid, [FromQuery] int clientid, [FromQuery] int projectid)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                //get the client row and remove the link to the pricelist row
                if (clientid != 0)
                {
                    // Single throws when the client is missing. Clearing both the foreign key and
                    // the navigation detaches the client from any list, not only from pricelistid.
                    var client = _context.Clients.Single(m => m.Id == clientid);
                    if (client != null)
                    {
                        client.PriceListId = null;
                        client.PriceList = null;
                        _context.SaveChanges();
                    }
                }

                //get the project row and remove the link to the pricelist row
                if (projectid != 0)
                {
                    // The project is unlinked the same way, with its own save.
                    var project = _context.Projects.Single(m => m.Id == projectid);
                    if (project != null)
                    {
                        project.PriceListId = null;
                        project.PriceList = null;
                        _context.SaveChanges();
                    }
                }

                // When neither id is given, nothing is changed and 404 is returned.
                if (clientid == 0 && projectid == 0)
                    return NotFound();
            }
            // Returns 200 with no body.
            return Ok();
        }

        /// <summary>
        /// Post a pricelist object
        /// </summary>
        /// <param name="yardid">
        /// int - yardid
        /// </param>
        /// <param name="pricelists">
        /// object -  PriceList object
        /// </param>
        /// <returns>
        /// PriceList object
        /// </returns>
        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostPricelist(int yardid, [FromBody] PriceLists pricelists)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // CompanyId is always set to 1, whatever the body holds.
                pricelists.CompanyId = 1;

                // After SaveChangesAsync the entity carries the key the insert produced, which the
                // response uses.
                _context.PriceLists.Add(pricelists);
                await _context.SaveChangesAsync();
            }

            // GetPricelist has no id parameter, so the id route value goes into the Location query
            // string, while yardid fills the route.
            return CreatedAtAction("GetPricelist", new { yardid, id = pricelists.Id }, pricelists);
        }

        /// <summary>
        /// Does a pricelist exist
        /// </summary>
        /// <param name="id">
        /// int - pricelist id
        /// </param>
        /// <param name="yardid">
        /// int - yardid (database id)
        /// </param>
        private bool PriceListsExists(int id, int yardid)
        {
            // A fresh context keeps the check free of the failed context's tracked changes. It
            // only tests existence, so soft-deleted lists still count.
            using (var _context = new DBAccess().GetContext(yardid))
            {
                return _context.PriceLists.Any(e => e.Id == id);
            }
        }

        /// <summary>
        /// Delete pricelist or pricelist detail
        /// </summary>
        /// <param name="yardid">
        /// int - yardid
        /// </param>
        /// <param name="id">
        /// int - pricelist id
        /// </param>
        /// <param name="detailid">
        /// int - pricelist detail id
        /// </param>
        /// <returns>
        /// object
        /// </returns>
        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> DeletePricelist([FromRoute] int yardid, [FromRoute] int id, [FromQuery] int detailid)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // A nonzero detailid soft-deletes only that detail, and the route id is not
                // consulted in this branch.
                if(detailid != 0)
                {
                    var pricelistdetails = await _context.PriceListDetails.SingleOrDefaultAsync(m => m.Id == detailid);
                    if (pricelistdetails == null)
                    {
                        return NotFound();
                    }
                    // The detail stays in the table. GetPricelist still returns it, now with
                    // RecordDeleted true.
                    pricelistdetails.RecordDeleted = true;

                    _context.PriceListDetails.Update(pricelistdetails);
                    await _context.SaveChangesAsync();

                    // Returns the updated detail entity.
                    return Ok(pricelistdetails);
                }
                else
                {
                    // Without a detailid, the list itself is soft-deleted and its details are left
                    // untouched. GetPricelist then omits the list entirely.
                    var pricelist = await _context.PriceLists.SingleOrDefaultAsync(m => m.Id == id);
                    if (pricelist == null)
                    {
                        return NotFound();
                    }
                    pricelist.RecordDeleted = true;

                    _context.PriceLists.Update(pricelist);
                    await _context.SaveChangesAsync();

                    // Returns the updated list entity.
                    return Ok(pricelist);
                }

            }
        }
    }
}
