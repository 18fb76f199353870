#region Using Directives

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.Utilities;
using System.Linq.Expressions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.APIModels.Request;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL;
using PelraRio.APIModels.Response;

#endregion

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// Return a list of Clients Connected to the Provided DB Number
    /// </summary>
    [FormatFilter]
    [Route("api/telretia/v1/clients")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaClientsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;

        public TelretiaClientsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// Generate the next Customer RefNo
        /// </summary>
        private int NextRefNo(int yardId, WeighingSystemContext _context)
        {
            // Takes the highest RefNo in this context's Clients table and adds one, e.g. a maximum
            // of 120 gives 121. A yard with no clients gets 1.
            return (_context.Clients.Max(m => (int?)m.RefNo) ?? 0) + 1;
        }

        /// <summary>
        /// Retrieve information about clients.
        /// </summary>
        /// <param name="yardid">Id of the yard whose information needs to be retrieved</param>
        /// <param name="clientid">Database id of the Client to pull back. If 0 or omitted, all Clients are returned</param>
        /// <param name="clientRefNo">If clientid is not specified, this reference number can be used instead</param>
        /// <param name="limit">Limit number of clients to this number</param>
        /// <param name="order">Specifies ordering by ascending or descending creation date, or by most active</param>
        /// <param name="search">filter terms to search for in the client name</param>
        /// <param name="clientType">filter clients by client type identifier bit</param>
        /// <param name="days">Last how many days to return most active clients for</param>
        /// <response code="200">
        /// Returns collection of clients associated with the specified yard and matching the criteria provided by the optional URL parameters.
        /// </response>
        /// <response code="400">
        /// Bad URL Specified
        /// </response>
        [HttpGet("{yardid}", Name = "GetTelretiaClients")]
        [ProducesResponseType(200, Type = typeof(List<ClientView>))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        public async Task<IActionResult> GetTelretiaClients(int yardid, [FromQuery] bool? taxExempt, [FromQuery] int clientid, 
            [FromQuery] int clientRefNo, [FromQuery] int limit, [FromQuery] string order, [FromQuery] string search, [FromQuery] int? clientType, [FromQuery] int? clientGroupId = null, 
            [FromQuery] int? clientGroupRefNo = null, [FromQuery] int? days = null, [FromQuery] string accountId = null)
        {
            // The result is kept because its FilterQuery restricts which clients this caller may
            // see.
            AuthResult authResult = _authSvc.Authorize(Request, yardid, true);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // PostCode is included so PostCodeText can be filled. A client with no postcode
                // gets an empty string.
                var query = _context.Clients.Include(opt => opt.PostCode).AsQueryable();

                // A specific clientid skips every other filter, the ordering and the limit. Only
                // the permission filter and the deleted check still apply.
                if (clientid != 0)
                {
                    query = query.Where(m => m.Id == clientid);
                }
                else
                {
                    if (taxExempt.HasValue)
                    {
                        query = query.Where(opt => opt.TaxExempt == taxExempt.Value);
                    }

                    if (!String.IsNullOrEmpty(search))
                    {
                        // Both sides are lowercased, so the name search is case-insensitive
                        // substring matching.
                        query = query.Where(m => m.Name.ToLower().Contains(search.ToLower()));
                    }

                    if (clientRefNo != 0)
                    {
                        query = query.Where(opt => opt.RefNo == clientRefNo);
                    }

                    if (clientGroupRefNo != null)
                    {
                        // A group RefNo takes priority over clientGroupId. It is resolved to the
                        // group's Id and overwrites that parameter, and an unknown RefNo is
                        // rejected rather than ignored.
                        clientGroupId = _context.ClientGroups.FirstOrDefault(opt => opt.RefNo == clientGroupRefNo)?.Id;

                        if (clientGroupId == null)
                        {
                            return BadRequest(new ErrorResultView
                            {
                                ErrorReason = $"ClientGroupRefNo provided ({clientGroupRefNo}) does not exist"
                            });
                        }
                    }

                    if (clientGroupId != null)
                    {
                        query = query.Where(opt => opt.ClientGroupId == clientGroupId);
                    }

                    if (clientType != null)
                    {
                        // Status is matched as a bit mask, and a client passes if any requested
                        // bit is set. For example, clientType 6 with Status 4 gives 4 & 6 = 4 > 0,
                        // a match. With Status 1 it gives 1 & 6 = 0, no match.
                        query = query.Where(opt => (opt.Status & clientType.Value) > 0);
                    }

                    if (!String.IsNullOrEmpty(accountId))
                    {
                        // The term is uppercased once here and the column inside the query, so the
                        // account match is case-insensitive.
                        accountId = accountId.ToUpper();
                        query = query.Where(client => client.AccountId.ToUpper().Contains(accountId));
                    }

                    //filter by activity and limits the query to specific number and starting from specific date
                    if (!String.IsNullOrEmpty(order))
                    {
                        // The order value is case-insensitive. Values other than asc, desc or top
                        // leave the query unordered and unfiltered by activity.
                        switch (order.ToLower())
                        {
                            case "desc":
                                query = query.OrderByDescending(m => m.RecordCreated);
                                break;
                            case "asc":
                                query = query.OrderBy(m => m.RecordCreated);
                                break;
                            //most active
                            case "top":
                                // This uses local server time. With days = 30 the window starts 30
                                // days before now. With days null or 0 it falls back to 3650 days,
                                // roughly ten years, so effectively all orders are counted.
                                var searchDate = DateTime.Now;
                                if (days != null && days != 0)
                                {
                                    searchDate = searchDate.AddDays(-1 * (int) days);
                                }
                                else
                                {
                                    //over 10 years ago
                                    searchDate = searchDate.AddDays(-3650);
                                }

                                //fetch the records:
                                var orders = _context.Orders
                                    .Where(or => or.RecordCreated >= searchDate)
                                    .GroupBy(o => o.ClientId)
                                    .Select(ci => new
                                    {
                                        ID = ci.Key,
                                        count = ci.Count()
                                    }).OrderByDescending(or => or.count).ToList();
                                if (limit != 0)
                                {
                                    // In "top" mode the limit is applied first to the ids ranked
                                    // by order count, so only the busiest N clients can appear. It
                                    // is applied again to the client query below.
                                    orders = orders.Take(limit).ToList();
                                }

                                var temp = orders.Select(i => i.ID).ToList();

                                // This narrows the clients to the ids picked above and orders
                                // them by order count, busiest first.
                                query = query.Where(v => temp.Contains(v.Id))
                                    .OrderByDescending(v => _context.Orders.Count(o => o.ClientId == v.Id && o.RecordCreated >= searchDate));
                                break;
                        }
                    }
                }

                // The permission filter is applied after all request filters and in both branches,
                // so a lookup by id still cannot return a client outside the caller's allowed set.
                query = authResult.FilterQuery(query, yardid);

                // Take runs after the permission filter and the RecordDeleted filter, so only live
                // clients the caller may see count toward the limit.
                query = query.Where(m => m.RecordDeleted == false);
                if (limit != 0)
                {
                    query = query.Take(limit);
                }

                var clients = query.Select(m => new ClientView
                {
                    Id = m.Id,
                    RecordCreated = m.RecordCreated,
                    RecordEdited = m.RecordEdited,
                    RecordDeleted = m.RecordDeleted,
                    RefNo = m.RefNo,
                    Name = m.Name,
                    CompanyId = m.CompanyId,
                    ClientGroupId = m.ClientGroupId,
                    ClientGroupFlag = m.ClientGroupFlag,
                    Address1 = m.Address1,
                    Address2 = m.Address2,
                    PostCodeId = m.PostCodeId,
                    PostCodeText = m.PostCode == null ? String.Empty : m.PostCode.PostCode,
                    PostOffice = m.PostOffice,
                    State = m.State,
                    Status = m.Status,
                    Payment = m.Payment,
                    Tel1 = m.Tel1,
                    Tel2 = m.Tel2,
                    Fax1 = m.Fax1,
                    Fax2 = m.Fax2,
                    Web = m.Web,
                    Email = m.Email,
                    PriceListId = m.PriceListId,
                    LocationsOff = m.LocationsOff,
                    ContactNo1 = m.ContactNo1,
                    Printer = m.Printer,
                    Balance = m.Balance,
                    LastBalanceEdit = m.LastBalanceEdit,
                    OrgNo = m.OrgNo,
                    CreditLimitId = m.CreditLimitId,
                    AccountNo = m.AccountNo,
                    TermsOfPayment = m.TermsOfPayment,
                    Creator = m.Creator,
                    LastBackup = m.LastBackup,
                    ValidFromDate = m.ValidFromDate,
                    ValidToDate = m.ValidToDate,
                    ValidFromTime = m.ValidFromTime,
                    ValidToTime = m.ValidToTime,
                    ValidDays = m.ValidDays,
                    Zone = m.Zone,
                    Distance = m.Distance,
                    CountyNo = m.CountyNo,
                    OrderTxt = m.OrderTxt,
                    UniqueFlag = m.UniqueFlag,
                    IncludeTransport = m.IncludeTransport,
                    TaxExempt = m.TaxExempt,
                    Vatpercent = m.Vatpercent,
                    DriversLicenseNbr = m.DriversLicenseNbr,
                    DriversLicense = m.DriversLicense,
                    DateOfBirth = m.DateOfBirth,
                    Employeer = m.Employeer,
                    EmployeerPhone = m.EmployeerPhone,
                    Height = m.Height,
                    Weight = m.Weight,
                    EyeColor = m.EyeColor,
                    HairColor = m.HairColor,
                    Marks = m.Marks,
                    Sex = m.Sex,
                    Race = m.Race,
                    FirstName = m.FirstName,
                    MiddleName = m.MiddleName,
                    LastName = m.LastName,
                    EcRemarks = m.EcRemarks,
                    Remarks = m.Remarks,
                    Idexpiration = m.Idexpiration,
                    DisabledForThisSeason = m.DisabledForThisSeason,
                    LastBarcodePrinted = m.LastBarcodePrinted,
                    Editable = m.Editable,
                    PrintPrice = m.PrintPrice,
                    Bank = m.Bank,
                    Iban = m.Iban,
                    TradeRegNo = m.TradeRegNo,
                    Exportable = m.Exportable,
                    CommercialAccount = m.CommercialAccount,
                    PrintTicket = m.PrintTicket,
                    SupervisorEmail = m.SupervisorEmail,
                    SupervisorDepartmentId = m.SupervisorDepartmentId,
                    AutoAddScheduledProducts = m.AutoAddScheduledProducts,
                    SupervisorEmailSentDate = m.SupervisorEmailSentDate,
                    Dltype = m.Dltype,
                    Ctcnumber = m.Ctcnumber,
                    PayMethod = m.PayMethod,
                    DriversLicenseId = m.DriversLicenseId
                }).ToList();


                return Ok(clients);
            }
        }

        /// <summary>
        /// Retrieve information about the next customer reference number.
        /// </summary>
        /// <response code="200">
        /// Returns Number of the next customer reference number.
        /// </response>
        [HttpGet("{yardid}/nextrefno")]
        [ProducesResponseType(200, Type = typeof(int))]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        public ActionResult<int> GetNextRefNo(int yardid)
        {
            AuthResult authResult = _authSvc.Authorize(Request, yardid, true);

            var next = 0;

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Same rule as NextRefNo: highest existing RefNo plus one, and a yard with no
                // clients gets 1. Deleted clients still count toward the maximum.
                next = (_context.Clients.Max(m => (int?)m.RefNo) ?? 0) + 1;
            }

            return next;
        }

        /// <summary>
        /// Update or create an client entry in the yard.
        /// </summary>
        /// <param name="yardid">Id of the yard whose client needs to be updated.</param>
        /// <param name="clientRequest">Data of a client to be updated.</param>
        /// <response code="201">Returns a confirmation of the client update containing the updated client.</response>
        /// <response code="400">Unable to update Client</response>
        [HttpPut("{yardid}")]        
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        public async Task<IActionResult> PutClients([FromRoute] int yardid, [FromBody] ModifyClientRequest clientRequest)
        {
            AuthResult authResult = _authSvc.Authorize(
                Request, yardid, typeof(Clients), AuthTablePermissions.Update);

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Version 1 never creates a client through PUT, so an Id is required to pick the
                // row to replace.
                if (!clientRequest.Id.HasValue)
                {
                    return BadRequest(new ErrorResultView
                    {
                        ErrorReason = "Invalid Input",
                        ErrorDetails = "API Version 1 requires the Id field to be specified on PUT requests"
                    });
                }

                var client = authResult.FilterQuery(_context.Clients.Where(account => account.Id == clientRequest.Id), yardid).FirstOrDefault();

                if (client == null)
                {
                    // A missing client raises an exception rather than returning a result here, so
                    // the response depends on how that exception is handled.
                    throw new EntityNotFoundException($"Client Id {clientRequest.Id} does not exist");
                }

                // Fields are replaced before validation so that Validate sees the new values. Both
                // happen before SaveChanges.
                client.ReplaceAllFields(clientRequest, _context);
                client.Validate(_context);
                _context.SaveChanges();

                return StatusCode(201, new ClientView(client));
            }
        }

        /// <summary>
        /// Create a new client in the specified yard.
        /// </summary>
        /// <param name="yardid">Id of the yard where client needs to be created.</param>
        /// <param name="clientRequest">Data of a new client to be created.</param>
        /// <response code="201">Returns a confirmation of the client creation containing the created client.</response>
        /// <response code="400">Unable to create Client</response>
        [HttpPost("{yardid}")]            
        [ProducesResponseType(typeof(ClientView), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        public async Task<IActionResult> PostClients(int yardid, [FromBody] ModifyClientRequest clientRequest)
        {
            AuthResult authResult = _authSvc.Authorize(
                Request, yardid, typeof(Clients), AuthTablePermissions.Add);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Clients dbClient = new Clients();

            using (var _context = new DBAccess().GetContext(yardid))
            {
                if (!clientRequest.CompanyId.HasValue)
                {
                    // CompanyId defaults to 1 before the copy so the new client always carries a
                    // company.
                    clientRequest.CompanyId = 1;
                }

                dbClient.CopyLikeFields(clientRequest);

                // Validation runs before the entity is added, so it checks the copied values
                // against this yard's data.
                dbClient.Validate(_context);

                _context.Clients.Add(dbClient);
                await _context.SaveChangesAsync();
            }

            // After SaveChangesAsync the database-generated Id has been written back to dbClient,
            // so the returned view includes it.
            return StatusCode(StatusCodes.Status201Created, new ClientView(dbClient));
        }

        /// <summary>
        /// Delete a client from the specified yard.
        /// </summary>
        /// <param name="yardid">Id of the yard where the client needs to be deleted.</param>
        /// <param name="clients">Data of a client to be deleted.</param>
        /// <response code="200">Returns a confirmation of the client deletion.</response>
        /// <response code="400">Unable to delete Client</response>
        [HttpDelete("{yardid}")]           
        [ProducesResponseType(typeof(ClientView), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        public async Task<IActionResult> DeleteClient([FromRoute] int yardid, [FromBody] ClientView clients)
        {
            AuthResult authResult = _authSvc.Authorize(
                Request, yardid, typeof(Clients), AuthTablePermissions.Remove);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Only the Id of the posted ClientView is used; all other fields in the body are
                // ignored.
                var client = authResult.FilterQuery(_context.Clients.Where(m => m.Id == clients.Id), yardid).SingleOrDefault();
                if (client == null)
                {
                    throw new EntityNotFoundException();
                }

                // This is a soft delete. The row stays in the table and GET hides it through its
                // RecordDeleted filter.
                client.RecordDeleted = true;
                _context.Clients.Update(client);
                await _context.SaveChangesAsync();

                return Ok(new ClientView(client));
            }
        }
    }
}
