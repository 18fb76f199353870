/*
 * Serves read-only product type data from one yard's weighing database over HTTP. Each action
 * opens a context picked by the yardid route value, queries ProductTypes and disposes the context
 * before returning. The list action returns non-deleted types edited on or after a cutoff,
 * optionally narrowed by id and name, and nextrefno returns the number after the highest RefNo.
 */
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;
using PelraRio.Common.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.Controllers.Torrinix.v1
{
    [FormatFilter]
    [Route("api/torrinix/v1/producttypes/")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TorrinixProductTypeController : Controller
    {

        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetProductTypes(int yardid, [FromQuery] int id, [FromQuery] string name, [FromQuery] DateTime editedDate)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // A missing editedDate arrives as DateTime.MinValue and is replaced, before any
            // database access, with a fixed cutoff used by the RecordEdited filter.
            if (editedDate == DateTime.MinValue)
            {
                editedDate = DateTime.Parse("1973-12-31");
            }
            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                DbSet<ProductTypes> productTypes = context.ProductTypes;

                // The deleted flag and edit cutoff are applied in the query, and the result is
                // loaded into a list before further filtering.
                var data = productTypes.Select(m => new { m.Id, m.RecordDeleted, m.RecordCreated,
                    m.RecordEdited, m.RefNo, m.Name, m.Remarks }).Where(m => m.RecordDeleted == false && m.RecordEdited >= editedDate).ToList();

                // Id 0 and an empty or null name skip their filters, and the name match is an
                // exact, case-sensitive in-memory comparison.
                if (id != 0)
                {
                    data = data.Where(m => m.Id == id).ToList();
                }

                if (!string.IsNullOrEmpty(name))
                {
                    data = data.Where(m => m.Name == name).ToList();
                }


                if (data == null)
                {
                    return NotFound();
                }
                return Ok(data);

            }
        }

        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            int count = 0;
            using (WeighingSystemContext context = new DBAccess().GetContext(yardid))
            {
                // Ordered ascending, the last projected value is the largest RefNo plus one, for
                // example 4 after 1, 2 and 3. No rows gives null, so the method returns 1.
                count = context.ProductTypes.OrderBy(m => m.RefNo).Select(m => (int?)(m.RefNo + 1)).LastOrDefault() ?? 1;
            }
            return count;
        }

        [HttpPut("{id}")]
        public void Put(int id, [FromBody] string value)
        {
        }

        [HttpDelete("{id}")]
        public void Delete(int id)
        {
        }
    }
}
