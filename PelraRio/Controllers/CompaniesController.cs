/*
 * Exposes create, read, update and delete endpoints for IW8Companies rows through the injected
 * Entity Framework context, and is hidden from the API explorer. The list endpoint returns only
 * companies that are not marked deleted and that have API access, with four fields each. The
 * single-item, update, create and delete endpoints work on whole entities by primary key. The
 * update endpoint turns a concurrency failure into 404 when the row no longer exists. Delete
 * removes the row itself rather than setting RecordDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers
{
    [FormatFilter]
    [Route("api/companies")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CompaniesController : ControllerBase
    {
        private readonly iW8SettingsSecurityContext _context;
        public CompaniesController(iW8SettingsSecurityContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> GetIW8Companies()
        {
            // The query is not awaited or materialized here, so it runs against the database when
            // the result is serialized. The projection keeps other company columns out of the
            // response.
            var query = from m in _context.IW8Companies where m.RecordDeleted == false && m.APIAccess == true select new { m.Id, m.RecordDeleted, m.Name, m.APIAccess };
            return Ok(query);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetIW8Companies([FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var iW8Companies = await _context.IW8Companies.FindAsync(id);

            if (iW8Companies == null)
            {
                return NotFound();
            }

            return Ok(iW8Companies);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> PutIW8Companies([FromRoute] int id, [FromBody] IW8Companies iW8Companies)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The route id must equal the body Id, so PUT api/companies/3 with Id 4 returns 400
            // before anything is saved.
            if (id != iW8Companies.Id)
            {
                return BadRequest();
            }

            // Marking the whole entity Modified makes SaveChanges write every mapped column from
            // the request body. Fields the client leaves out are therefore overwritten with their
            // default values.
            _context.Entry(iW8Companies).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure is reported as 404 only if no row with this id remains;
                // otherwise the exception is rethrown.
                if (!IW8CompaniesExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        [HttpPost]
        public async Task<IActionResult> PostIW8Companies([FromBody] IW8Companies iW8Companies)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            _context.IW8Companies.Add(iW8Companies);
            await _context.SaveChangesAsync();

            // The Location header points at the single-item GET route. Id is read after saving, so
            // a key generated by the store is included.
            return CreatedAtAction("GetIW8Companies", new { id = iW8Companies.Id }, iW8Companies);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteIW8Companies([FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var iW8Companies = await _context.IW8Companies.FindAsync(id);
            if (iW8Companies == null)
            {
                return NotFound();
            }

            // Remove deletes the row itself. The entity already loaded is then returned in the 200
            // response.
            _context.IW8Companies.Remove(iW8Companies);
            await _context.SaveChangesAsync();

            return Ok(iW8Companies);
        }

        /// <summary>
        /// A synchronous Any query, used only after a failed update to tell a missing row from a
        /// real conflict.
        /// </summary>
        private bool IW8CompaniesExists(int id)
        {
            return _context.IW8Companies.Any(e => e.Id == id);
        }
    }
}
