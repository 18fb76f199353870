/*
 * Serves JSON lookups of client groups for one yard, opening a database context chosen by the yard
 * id in the route. GetAccountGroup returns non-deleted groups edited on or after a date,
 * optionally narrowed by id and by exact name. GetNextRefNo reports the next reference number. The
 * post, put and delete actions have empty bodies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL;

namespace PelraRio.Controllers.Torrinix.v1
{
    [Produces("application/json")]
    [Route("api/torrinix/v1/accountgroups/")]
    [ApiExplorerSettings(IgnoreApi = true)]

    public class TorrinixAccountGroupController : Controller
    {
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetAccountGroup(int yardid, [FromQuery]int id, [FromQuery]string name, [FromQuery]DateTime editedDate)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The context is disposed at the end of this block, so the query must be run by ToList
            // inside it.
            using (var db = new DBAccess().GetContext(yardid))
            {
                // If no date parameter supplied then set date to arbitrary date
                if (editedDate == DateTime.MinValue)
                {
                    editedDate = Convert.ToDateTime("1973-12-31");
                }
                var query = db.ClientGroups
                            .Select(m => new {
                                m.Id,
                                m.RecordDeleted,
                                m.RecordCreated,
                                m.RecordEdited,
                                m.RefNo,
                                m.Name,
                                m.Remarks
                            })
                            .Where(m => m.RecordDeleted == false && m.RecordEdited >= editedDate);

                // Zero means no id filter, and the id and name filters combine with AND.
                if (id != 0)
                {
                    query = query.Where(m => m.Id == id);
                }
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(m => m.Name == name);
                }
                ;
                var accountGroups = query.ToList();
                if (accountGroups == null)
                {
                    return NotFound();
                }
                return Ok(accountGroups);
            }
        }

        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            int refno = 0;

            using (var db = new DBAccess().GetContext(yardid))
            {
                // Taking the last RefNo in ascending order gives the highest plus one; refs 3, 7
                // and 12 give 13. Deleted groups count too. The nullable cast turns an empty table
                // into null, which becomes 1.
                refno = db.ClientGroups.OrderBy(m => m.RefNo).Select(m => (int?)(m.RefNo + 1)).LastOrDefault() ?? 1;
            }
            return refno;

        }

        [HttpPost]
        public void Post([FromBody]string value)
        {
        }

        [HttpPut("{id}")]
        public void Put(int id, [FromBody]string value)
        {
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
