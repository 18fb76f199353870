/*
 * Stores scripts keyed by ScriptKey and lets callers read, upsert, add and flag them as deleted.
 * Every action calls the authorization helper on the request before touching the database and does
 * not use its result. Deletion only sets RecordDeleted, so the row stays: GET then answers 404 for
 * that key, while PUT finds the same row again, clears the flag and replaces its text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security;
using PelraRio.Common;
using PelraRio.Common.Helpers;
using Newtonsoft.Json;
using PelraRio.Common.BOExtensions;
using PelraRio.Security.Authorization;

namespace PelraRio.Controllers
{
    [Route("api/script")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "TelretiaGeneral")]
    public class ScriptsController : Controller
    {
        private readonly iW8SettingsSecurityContext _context;
        private readonly TelretiaAuthorization _authSvc;

        public ScriptsController(iW8SettingsSecurityContext context)
        {
            _context = context;
            _authSvc = new TelretiaAuthorization(context);
        }

        // GET: api/script/
        [HttpGet("{key}")]
        public async Task<ActionResult<IW8Scripts>> GetScripts(string key)
        {
            _authSvc.Authorize(Request);
            // Only rows with RecordDeleted false qualify; if several share the key, the first row
            // the database yields is returned.
            var script = await _context.IW8Scripts.Where(m => m.ScriptKey == key && m.RecordDeleted == false).FirstOrDefaultAsync();
             

            if (script == null)
            {
                return NotFound();
            }
            return Ok(script);
        }

        // PUT: api/script/
        [HttpPut("{key}")]
        public async Task<IActionResult> PutIW8Scripts([FromRoute] string key, [FromBody] string script)
        {
            // The body binds as a single JSON string, which becomes the script text as it stands.
            _authSvc.Authorize(Request);

            // The lookup below ignores RecordDeleted, so a flagged script is updated in place
            // rather than duplicated. It throws if several rows share the key.
            try
            {

                //find existing script
                var result = await _context.IW8Scripts.SingleOrDefaultAsync(script => script.ScriptKey == key);

                // Records which branch ran, so the response can be 201 with the new row or 200
                // with the updated one.
                var create = false;
                //matching script not found... create it
                if (result == null)
                {
                    result = new IW8Scripts
                    {
                        RecordCreated = DateTime.UtcNow,
                        RecordEdited = DateTime.UtcNow,
                        RecordDeleted = false,
                        ScriptKey = key,
                        Script = script
                    };

                    _context.IW8Scripts.Add(result);
                    create = true;
                }
                else
                {
                    //just update what is needed
                    result.RecordEdited = DateTime.UtcNow;
                    // Writing to a deleted key restores it.
                    result.RecordDeleted = false;
                    result.Script = script;
                }

                await _context.SaveChangesAsync();

                if(create)
                {
                    return StatusCode(StatusCodes.Status201Created, result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or the save becomes a 500 carrying the exception.
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResultView("Internal Error", "Exception thrown while attempting to write changes", ex));
            }

        }

        // POST: api/script
        [HttpPost]
        public async Task<ActionResult<IW8Scripts>> PostIW8Scripts(IW8Scripts iW8Scripts)
        {
            _authSvc.Authorize(Request);
            // The posted entity is added as sent, with no timestamps or flags set here; the 201
            // response points at GetScripts using its ScriptKey.
            _context.IW8Scripts.Add(iW8Scripts);
            await _context.SaveChangesAsync();

            return CreatedAtAction("GetScripts", new { key = iW8Scripts.ScriptKey }, iW8Scripts);
        }

        // DELETE: api/script/TestScript
        [HttpDelete("{key}")]
        public async Task<ActionResult<IW8Scripts>> DeleteIW8Scripts(string key)
        {
            _authSvc.Authorize(Request);
            //set the deleted flag
            var script = await _context.IW8Scripts.SingleOrDefaultAsync(m => m.ScriptKey == key);
              
            // Like PUT, this lookup ignores RecordDeleted, so deleting a key that is already
            // flagged still returns 200.
            if (script == null)
            {
                return NotFound();
            } 

            script.RecordDeleted = true;
            _context.IW8Scripts.Update(script);
            await _context.SaveChangesAsync();

            return Ok(script);
        }

        private bool IW8ScriptsExists(string key)
        {
            return _context.IW8Scripts.Any(e => e.ScriptKey == key);
        }
    }
}
