/*
 * Provides create, read, update and delete HTTP endpoints for IW8Drivers rows under
 * api/gallera/v1/drivers, working directly against the injected context. Each action that binds
 * input checks model state first and answers 400 if binding or validation failed. Updates and
 * inserts call IW8DriversExists after a failed save to tell a missing or duplicate key apart from
 * other failures, which are rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers.Gallera.v1
{
    [FormatFilter]
    [Route("api/gallera/v1/drivers/")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GalleraDriversController : Controller
    {
        private readonly iW8SettingsSecurityContext _context;

        public GalleraDriversController(iW8SettingsSecurityContext context)
        {
            _context = context;
        }

        // GET: api/gallera/v1/drivers
        [HttpGet]
        public IEnumerable<IW8Drivers> GetIW8Drivers()
        {
            // The set is returned unfiltered, so every row is read when the response is
            // serialized.
            return _context.IW8Drivers;
        }

        // GET: api/gallera/v1/drivers/5
        [HttpGet("{id}")]
        public async Task<IActionResult> GetIW8Drivers([FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var iW8Drivers = await _context.IW8Drivers.SingleOrDefaultAsync(m => m.Id == id);

            if (iW8Drivers == null)
            {
                return NotFound();
            }

            return Ok(iW8Drivers);
        }

        // PUT: api/gallera/v1/drivers/5
        [HttpPut("{id}")]
        public async Task<IActionResult> PutIW8Drivers([FromRoute] int id, [FromBody] IW8Drivers iW8Drivers)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The body's Id must match the route id, so PUT to /drivers/5 with Id 7 gives 400
            // before the database is touched.
            if (id != iW8Drivers.Id)
            {
                return BadRequest();
            }

            // Marking the whole entity Modified writes every column, so fields omitted from the
            // body are saved as their defaults.
            _context.Entry(iW8Drivers).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency exception here means no row matched; if the id no longer exists
                // the answer is 404, otherwise the error propagates.
                if (!IW8DriversExists(id))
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

        // POST: api/gallera/v1/drivers
        [HttpPost]
        public async Task<IActionResult> PostIW8Drivers([FromBody] IW8Drivers iW8Drivers)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            _context.IW8Drivers.Add(iW8Drivers);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateException)
            {
                // If a row with this Id already exists, the failed insert is reported as 409; any
                // other database error is rethrown.
                if (IW8DriversExists(iW8Drivers.Id))
                {
                    return new StatusCodeResult(StatusCodes.Status409Conflict);
                }
                else
                {
                    throw;
                }
            }

            // The response includes a location built from the single-item GET route and the Id the
            // entity has after saving.
            return CreatedAtAction("GetIW8Drivers", new { id = iW8Drivers.Id }, iW8Drivers);
        }

        // DELETE: api/gallera/v1/drivers/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteIW8Drivers([FromRoute] int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var iW8Drivers = await _context.IW8Drivers.SingleOrDefaultAsync(m => m.Id == id);
            if (iW8Drivers == null)
            {
                return NotFound();
            }

            _context.IW8Drivers.Remove(iW8Drivers);
            await _context.SaveChangesAsync();

            // The deleted entity is returned in the body rather than an empty 204.
            return Ok(iW8Drivers);
        }

        private bool IW8DriversExists(int id)
        {
            return _context.IW8Drivers.Any(e => e.Id == id);
        }
    }
}
