/*
 * Serves a per-yard HTTP API over the Clients table of a weighing-system database. Each action
 * opens its own context for the route's yard through DBAccess.GetContext and disposes it before
 * returning. The query action returns a flattened view of non-deleted clients edited since a given
 * date, optionally narrowed to one id. POST fills fixed defaults before inserting, and PUT copies
 * protected columns from the stored row before overwriting it. DELETE only sets the soft-delete
 * flag, which the query then hides.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.OpenApi.Any;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Torrinix
{
    [FormatFilter]
    [Route("api/torrinix/v1/Clients")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TorrinixClientsController : Controller
    {

        public TorrinixClientsController()
        {
        }

        [HttpGet("{yardid}")]
        [Route("query")]
        public async Task<IActionResult> GetTorrinixClientsQuery(int yardid, [FromQuery] int clientid, [FromQuery] DateTime editedDate)
        {

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {

                // Reads the department 1 PaymentType setting. SingleOrDefault gives null when no
                // row matches and throws when more than one does.
                string? value = _context.AppSettings.Where(ap => ap.DepartmentId == 1 && ap.Name == "PaymentType").Select(app => app.Value).SingleOrDefault();

                string sPaymentType = "None";
                // Turns the setting code into a name. Null or any unlisted code keeps "None"; for
                // example, "2" becomes "Check".
                switch (value)
                {
                   case "0": sPaymentType="None"; break;
                   case "1": sPaymentType="Cash"; break;
                   case "2": sPaymentType="Check"; break;
                   case "3": sPaymentType="Credit"; break;
                }

                // An editedDate left out of the query string binds to DateTime.MinValue and is
                // replaced with a fixed early date, so the RecordEdited filter lets every row
                // through.
                if (editedDate == DateTime.MinValue)
                {
                    editedDate = Convert.ToDateTime("1973-12-31");
                }

                // Nullable navigations are mapped to empty strings. PaymentType is the client's
                // own PayMethod number as text and falls back to the setting's name only when
                // PayMethod is null, so one result can hold both "1" and "Cash". The Where clauses
                // run on the projected members after the Select.
                var results = await _context.Clients.Select(
                m => new
                {

                    id = m.Id,
                    m.RecordCreated,
                    m.RecordEdited,
                    m.RecordDeleted,
                    m.Name,
                    m.Address1,
                    m.Address2,
                    City = m.PostOffice,
                    m.State,
                    ZipCode = m.PostCode == null ? string.Empty : m.PostCode.PostCode,
                    Phone = m.Tel1,
                    m.TaxExempt,
                    PrintPrices = m.PrintPrice,
                    m.Web,
                    Fax = m.Fax1,
                    PaymentType = m.PayMethod == (int?)null ? sPaymentType : Convert.ToString(m.PayMethod),
                    Tax = m.Vatpercent,
                    AccountGroup = m.ClientGroup == null ? string.Empty : m.ClientGroup.Name,
                    CreditLimit = m.CreditLimit == null ? string.Empty : m.CreditLimit.Name,
                    m.Balance,
                    TermsOfPaymetn = m.TermsOfPayment == (int?)null ? string.Empty : Convert.ToString(m.TermsOfPayment),
                    CashPay = m.Payment,
                    m.PrintTicket,
                    PriceListName = m.PriceList == null ? string.Empty : m.PriceList.Name.ToString()

                })
                    .Where(m=> m.RecordDeleted==false)
                    .Where(m => m.RecordEdited >= editedDate)
                    .ToListAsync();

            // A clientid of 0 means no filter. Otherwise the filter runs in memory over the rows
            // already loaded.
            if (clientid != 0){
                   results = results.Where(m => (m.id == clientid)).ToList();
                }

            // An empty result, including an unmatched clientid, gives 404 rather than an empty
            // list.
            if (results.Count() == 0)
            {
                    return NotFound();
            }

            return Ok(results);

            }

        }

        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
            {
            int iresult= 0;
                var options = new DBAccess().GetContext(yardid);
                using (WeighingSystemContext _context = options)
                {
                    // Takes the last RefNo in ascending order and adds one. When the table is
                    // empty, the nullable cast makes LastOrDefault return null, which becomes 1.
                    // For example, RefNos 4 and 9 give 10.
                    iresult = _context.Clients.OrderBy(m => m.RefNo).Select(m => (int?)(m.RefNo + 1)).LastOrDefault() ?? 1;
                }

            return iresult;
            }

        [HttpPut("{yardid}/{id}")]
        public async Task<IActionResult> PutClients([FromRoute] int yardid, [FromRoute] int id, [FromBody] Clients clients)
        {

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The route id always overrides any id sent in the body.
            clients.Id = id;
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {

                // Queries the store for the row with this key and yields null when no such row
                // exists.
                PropertyValues originalvalues = _context.Entry(clients).GetDatabaseValues();

                Clients cOriginal = null;
                // When no stored row is found, the body's values are left untouched. The UPDATE
                // then affects no rows and ends in the concurrency handler below.
                if (originalvalues != null) 
                {
                    // Fields the caller must not change are copied back from the stored row.
                    // RecordDeleted is forced to false, so a PUT also restores a soft-deleted
                    // client, and RecordEdited is stamped with the local time.
                    cOriginal = (Clients)originalvalues.ToObject();

                    clients.RecordVersion = cOriginal.RecordVersion;
                    clients.RecordCreated = cOriginal.RecordCreated;
                    clients.CompanyId = cOriginal.CompanyId;
                    clients.RecordDeleted = false;
                    clients.RecordEdited = DateTime.Now;
                    clients.ClientGroupId = cOriginal.ClientGroupId;
                    clients.ClientGroupFlag = cOriginal.ClientGroupFlag;
                    clients.Status = cOriginal.Status;
                    clients.LocationsOff = cOriginal.LocationsOff;
                    clients.UniqueFlag = cOriginal.UniqueFlag;
                    clients.IncludeTransport = cOriginal.IncludeTransport;
                    clients.AutoAddScheduledProducts = cOriginal.AutoAddScheduledProducts;
                    clients.CommercialAccount = cOriginal.CommercialAccount;
                    clients.Dltype = cOriginal.Dltype;
                    clients.PayMethod = cOriginal.PayMethod;
                    clients.TermsOfPayment = cOriginal.TermsOfPayment;
                    clients.Exportable = cOriginal.Exportable;
                }

                _context.Entry(clients).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(clients).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(clients).Property(o => o.Id).IsModified = false;
                // Marks the detached body entity as modified, so SaveChangesAsync issues an UPDATE
                // keyed on Id.
                _context.Entry(clients).State = EntityState.Modified;

                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // Checks in a fresh context whether the row still exists. A missing row gives
                    // 404, and any other concurrency failure is rethrown.
                    if (!ClientsExists(id, yardid))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Answers with 201 and the entity as it was saved.
            return CreatedAtAction(nameof(GetTorrinixClientsQuery), new { id = clients.Id }, clients);
        }

        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostClients(int yardid, [FromBody] Clients client)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // These defaults overwrite whatever the body sent for the same fields, so every
                // new client starts with PayMethod 1 and TermsOfPayment 0.
                client.CompanyId = 1;
                client.ClientGroupId = 1;
                client.ClientGroupFlag = false;
                client.Status = 1;
                client.LocationsOff = false;
                client.UniqueFlag = false;
                client.IncludeTransport = false;
                client.Exportable = true;
                client.AutoAddScheduledProducts = false;
                client.CommercialAccount = false;
                client.Dltype = 0;
                client.PayMethod = 1;
                client.TermsOfPayment = 0;

                _context.Clients.Add(client);
                await _context.SaveChangesAsync();
            }

            // Uses client.Id as it stands after SaveChangesAsync.
            return CreatedAtAction(nameof(GetTorrinixClientsQuery), new { id = client.Id }, client);
        }

        private bool ClientsExists(int id, int yardid)
        {
            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {
                // Uses its own context, separate from the caller's, so it sees the database state
                // after the failed save.
                return _context.Clients.Any(e => e.Id == id);
            }
        }

        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> DeleteClient([FromRoute] int yardid, [FromRoute] int id)
        {

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (WeighingSystemContext _context = new DBAccess().GetContext(yardid))
            {

                var client = await _context.Clients.SingleOrDefaultAsync(m => m.Id == id);
                if (client == null)
                {
                    return NotFound();
                }

                // Soft delete: the row stays in the table, and the query action skips it through
                // its RecordDeleted filter.
                client.RecordDeleted = true;
                // Update marks every property of the tracked entity as modified, so the whole row
                // is written back, not only the flag.
                _context.Clients.Update(client);
                await _context.SaveChangesAsync();
                // Returns the client with RecordDeleted now set to true.
                return Ok(client);
            }
        }

        }
    }
