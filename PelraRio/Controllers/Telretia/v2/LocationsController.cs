/*
 * Serves HTTP endpoints that list locations, report ticket statistics for one location or for
 * every location, and accept uploaded XSD database-structure files. Each endpoint first calls
 * _authSvc.Authorize on the request. It then narrows the data to the locations held on the
 * AuthResult's account or to that account's permissions. Listing reads the settings context
 * through EF Core. Summaries either run one aggregate SQL count against a location's own database
 * or load orders through a per-location WeighingSystemContext and add up order-line timing.
 * Uploads are stored under RunTime/DbStructures in the working directory, either as version-named
 * defaults or as per-location files, and IsInsideFolder checks the generated paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Utilities;
using System.Xml.Serialization;

namespace PelraRio.Controllers.Telretia.v2 {
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    [Route("api/telretia/v2/[controller]")]
    public class LocationsController : ControllerBase {
        /// <summary>
        /// Settings/security context. Serves location, user-company and scale queries, and is
        /// handed to DBAccess for per-location connections.
        /// </summary>
        private readonly iW8SettingsSecurityContext _iw8Ctx;
        private readonly TelretiaAuthorization _authSvc;

        public LocationsController(iW8SettingsSecurityContext ixdero) {
            _iw8Ctx = ixdero;
            // The authorization service is built from the same context, with null as its second
            // argument, so each controller instance has its own.
            _authSvc = new(ixdero, null);
        }

        /// <summary>
        /// Get a list of all locations OR a list of locations that the session has access to (depending on the privilege level of the session)
        /// </summary>
        /// <param name="companyId">The company Id to filter the list by (if you wish to see all company locations)</param>
        /// <param name="showAll">A boolean representing whether those with access to the Scale-it account should see all locations in the account OR just their own.
        /// By default, this is set to `false` which means that Scale-it employees can only see locations they're associated with and Scale-it administrators can only see
        /// locations they're associated with.</param>
        /// <param name="search">Allows for searches by location name or RefNo</param>
        /// <param name="page">The starting page of results to retrieve</param>
        /// <param name="pageSize">The size/capacity of the page of results</param>
        /// <returns>
        /// <see cref="SearchResultsView{T}"/> with an array of results as <see cref="IW8LocationView"/>
        /// </returns>
        [ProducesResponseType(typeof(SearchResultsView<IW8LocationView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [HttpGet]
        public IActionResult GetLocations(
          [FromQuery] int? companyId = null,
          [FromQuery] bool showAll = false,
          [FromQuery] string search = null,
          [FromQuery] int page = 1, [FromQuery] int pageSize = 25) {
            // Authorize runs before any query. Its result picks the visibility branch below and
            // also feeds the Filter call applied to the results.
            AuthResult authResult = _authSvc.Authorize(Request);
            // Soft-deleted locations are dropped first, and every later filter (company, search,
            // visibility) is ANDed onto this query.
            IQueryable<IW8Locations> prelimQuery = _iw8Ctx.IW8Locations.Where(location => location.RecordDeleted != true);

            if (companyId != null)
                prelimQuery = prelimQuery.Where(location => location.CompanyId == companyId.Value);

            if (!string.IsNullOrWhiteSpace(search)) {
                // The search text is upper-cased once so the Name comparison is case-insensitive.
                // RefNo and Id are matched as text substrings, so searching "12" also matches Id
                // 112 or 1205.
                search = search.ToUpper();
                prelimQuery = prelimQuery.Where(loc => loc.Name.ToUpper().Contains(search) || loc.RefNo.ToString().Contains(search) || loc.Id.ToString().Contains(search));
            }

            SearchResultsView<IW8LocationView> resultsView = new();

            // A non-employee administrator with showAll sees every location of the companies they
            // belong to. Any other non-employee, or an employee without showAll, is limited to the
            // locations on the session account. Only an employee passing showAll=true skips both
            // restrictions.
            if (authResult.IsTelretiaEmployee == false && authResult.IsIW8Administrator == true && showAll == true) {
                // This branch needs the session's account object to be an IW8Users instance to get
                // the user Id.
                int sessionUserId = (authResult.AuthedAccount.Account as IW8Users).Id;
                // The company Ids are materialised into a list so the Contains below becomes a
                // set-membership filter on the location query.
                List<int> sessionCompanyIds = _iw8Ctx.IW8UserCompanies.Where(userCompany => userCompany.UserId == sessionUserId && userCompany.RecordDeleted == false).Select(userCompany => userCompany.CompanyId).Distinct().ToList();
                prelimQuery = prelimQuery.Where(location => sessionCompanyIds.Contains(location.CompanyId));
            } else if (authResult.IsTelretiaEmployee == false || showAll == false) {
                // Location Ids come from the session account already held in memory, not from a
                // database lookup.
                List<int> sessionLocationIds = authResult.AuthedAccount.Locations.Select(location => location.Id).ToList();
                prelimQuery = prelimQuery.Where(location => sessionLocationIds.Contains(location.Id));
            }

            // TotalResults is counted before Filter and paging, while Results get Filter and then
            // the page window. For example, page=3 with pageSize=25 skips 50 rows and takes the
            // next 25.
            resultsView = new() {
                MetaData = new() {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = prelimQuery.Count()
                },
                Results = prelimQuery.Filter(authResult).Skip((page - 1) * pageSize).Take(pageSize).Select(location => new IW8LocationView(location)).ToArray()
            };

            return Ok(resultsView);
        }

        /// <summary>
        /// Counts finished tickets and tickets with a vehicle for one location with a single
        /// aggregate query. It opens a connection from location.ConnString and loads no order rows.
        /// It returns null only if the reader reports no rows.
        /// </summary>
        private IW8LocationSummaryView GetLocationSummaryNoTickets(IW8Locations location, DateTime? startDate = null, DateTime? endDate = null, string userName = null, bool showDeleted = false) {
            using (DbConnection conn = DatabaseProvider.CreateConnection(location.ConnString)) {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                // COUNT(*) gives the ticket count, and the CASE sum counts orders with a
                // VehicleID. SUM is NULL when nothing matches, and that is handled when the reader
                // is read.
                string cmdStr = "SELECT COUNT(*), SUM(CASE WHEN _order.VehicleID IS NOT NULL THEN 1 ELSE 0 END) FROM Orders AS _order";

                List<string> conditions = new();

                // Missing bounds get defaults so the BETWEEN always has two values: from
                // 2000-01-01 up to one day past the current UTC time.
                if (startDate == null)
                    startDate = DateTime.Parse("2000-01-01 00:00:00");

                if (endDate == null)
                    endDate = DateTime.UtcNow.AddDays(1);

                // An order's effective date is DeliveryDate, else Finished_DateTime, else the
                // later of S1 and S2 (S1 when S2 is NULL). For example, with S1 10:00 and S2 10:20
                // and no other dates, 10:20 is compared. BETWEEN includes both ends.
                conditions.Add($"((CASE WHEN _order.DeliveryDate IS NOT NULL THEN _order.DeliveryDate " +
                    $" ELSE (CASE WHEN _order.Finished_DateTime IS NOT NULL THEN _order.Finished_DateTime " +
                    $" ELSE (CASE WHEN _order.S1_DateTime > _order.S2_DateTime OR _order.S2_DateTime IS NULL THEN _order.S1_DateTime " +
                    $" ELSE _order.S2_DateTime END) END) END) BETWEEN @startDate AND @endDate)");

                // Only orders with Status 2 are counted, and there is no parameter to change this.
                conditions.Add("_order.Status = 2");

                // NULL is treated as not deleted, so rows with no RecordDeleted value are kept.
                if (!showDeleted)
                    conditions.Add($"(_order.RecordDeleted IS NULL OR _order.RecordDeleted != 1)");

                // The name is resolved inside SQL to a user ID. With duplicate names, TOP(1)
                // without ORDER BY takes whichever row the server returns first. With no match,
                // the comparison against NULL matches nothing and the counts are zero. Users whose
                // RecordDeleted is NULL fail `<> 1` under SQL NULL rules.
                if (!string.IsNullOrEmpty(userName))
                    conditions.Add($"_order.UserID = (SELECT TOP(1) ID FROM Users WHERE Name = @userName AND RecordDeleted <> 1)");

                IW8LocationSummaryView resultView = null;

                using (DbCommand cmd = conn.CreateCommand()) {
                    // Only fixed condition text is concatenated. Dates and the user name go in as
                    // parameters.
                    cmd.CommandText = $"{cmdStr} WHERE {string.Join(" AND ", conditions)};";
                    cmd.CommandTimeout = 120;
                    cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    if (!string.IsNullOrEmpty(userName))
                        cmd.Parameters.AddWithValue("@userName", userName.Trim());
                    using (DbDataReader rdr = cmd.ExecuteReader()) {
                        if (rdr.HasRows) {
                            rdr.Read();
                            resultView = new IW8LocationSummaryView {
                                LocationId = location.Id,
                                LocationName = location.Name,
                                LocationMediaPath = location.Cdnurl,
                                TotalTicketCount = string.IsNullOrEmpty(rdr[0].ToString()) ? 0 : int.Parse(rdr[0].ToString()),
                                TotalVehiclesWeighed = string.IsNullOrEmpty(rdr[1].ToString()) ? 0 : int.Parse(rdr[1].ToString()),
                            };
                        }
                    }
                }

                return resultView;
            }
        }

        /// <summary>
        /// Get a list of locations with each locations' summary statistics
        /// </summary>
        /// <param name="startDate">The start date for stats</param>
        /// <param name="endDate">The end date for stats</param>
        /// <param name="userName">If you would like to filter the summary stats by a particular user</param>
        /// <returns>
        /// <see cref="IW8LocationSummaryView"/>
        /// </returns>
        [ProducesResponseType(typeof(IW8LocationSummaryView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [HttpGet("TicketSummary")]
        public async Task<IActionResult> GetAllLocationSummary(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string userName = null,
            [FromQuery] bool showDeleted = false,
            [FromQuery] bool includeTicketDetails = false) {
            // Builds one summary per location on the session account, each in its own Task.Run.
            // Task.WhenAll returns them in the same order as the account's locations.
            AuthResult authResult = _authSvc.Authorize(Request);
            DBAccess dbAccess = new(_iw8Ctx);

            List<Tuple<int, WeighingSystemContext>> locationContexts = new();

            foreach (IW8Locations location in authResult.AuthedAccount.Locations) {
                // Contexts are created up front on the request thread, one per location, and only
                // when ticket details are wanted. Otherwise the slot is null and the raw-SQL path
                // is used.
                locationContexts.Add(new Tuple<int, WeighingSystemContext>(location.Id, includeTicketDetails ? dbAccess.GetContext(location) : null));
            }

            List<Task<IW8LocationSummaryView>> tasks = new();

            foreach (Tuple<int, WeighingSystemContext> locationCtx in locationContexts) {
                tasks.Add(Task.Run(() => {
                    WeighingSystemContext ctx = locationCtx.Item2;
                    // Each task finds its location again by Id in the account's location list.
                    IW8Locations dbLocation = authResult.AuthedAccount.Locations.FirstOrDefault(opt => opt.Id == locationCtx.Item1);

                    if (!includeTicketDetails) {
                        // The raw-SQL path computes no timing, so TotalWeighingTimeElapsed is set
                        // to an empty string.
                        IW8LocationSummaryView resultsView = GetLocationSummaryNoTickets(dbLocation, startDate, endDate, userName, showDeleted);
                        resultsView.LocationId = dbLocation.Id;
                        resultsView.LocationMediaPath = dbLocation.Cdnurl;
                        resultsView.LocationName = dbLocation.Name;
                        resultsView.TotalWeighingTimeElapsed = string.Empty;
                        return resultsView;
                    } else {
                        // The 120-second timeout matches the CommandTimeout used by the raw-SQL
                        // path.
                        ctx.Database.SetCommandTimeout(120);

                        // OrderLines are eagerly loaded because the timing loop reads them after
                        // ToList, once the query has already run.
                        IQueryable<Orders> prelimQuery = ctx.Orders.Include(order => order.OrderLines).Where(order => order.Status == (int)OrderStatuses.FINISHED);

                        // These filters use the same effective-date rule as the SQL path, but only
                        // for bounds that are supplied. Unlike GetLocationSummaryNoTickets, there
                        // is no default range here, so an omitted bound leaves that side open.
                        if (startDate != null) {
                            prelimQuery = prelimQuery.Where(ticket => (ticket.DeliveryDate != null ? ticket.DeliveryDate >= startDate :
                            (ticket.FinishedDateTime != null ? ticket.FinishedDateTime >= startDate : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime >= startDate : ticket.S2DateTime >= startDate))
                            ));
                        }

                        if (endDate != null) {
                            prelimQuery = prelimQuery.Where(ticket => (ticket.DeliveryDate != null ? ticket.DeliveryDate <= endDate :
                            (ticket.FinishedDateTime != null ? ticket.FinishedDateTime <= endDate : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime <= endDate : ticket.S2DateTime <= endDate))
                            ));
                        }

                        // The user is matched by name without regard to case, and deleted users
                        // are excluded.
                        if (!string.IsNullOrEmpty(userName))
                            prelimQuery = prelimQuery.Include(order => order.User).Where(opt => opt.User.Name.ToUpper() == userName.ToUpper() && opt.User.RecordDeleted != true);

                        if (!showDeleted)
                            prelimQuery = prelimQuery.Where(opt => opt.RecordDeleted != true);

                        // ToList runs the query once. The counts, timing and ticket views below
                        // all work on this in-memory list.
                        List<Orders> tickets = prelimQuery.ApplyAuthFilters(authResult, dbLocation.Id).ToList();

                        IW8LocationSummaryView locationSummary = new IW8LocationSummaryView {
                            LocationId = dbLocation.Id,
                            LocationName = dbLocation.Name,
                            LocationMediaPath = dbLocation.Cdnurl,
                            TotalTicketCount = tickets.Count(),
                            TotalVehiclesWeighed = tickets.Where(opt => opt.VehicleId != null).Count(),
                            Tickets = new List<LocationSummaryTicketView>(),
                        };

                        // For each ticket, lines with both S1 and S2 add the absolute gap in
                        // seconds. For example, a line with S1 10:00:00 and S2 10:02:30 adds 150,
                        // and reversed timestamps still add 150. 150 seconds formats as
                        // "00:02:30".
                        double totalWeighingTimeSecs = 0;

                        tickets.ForEach(o => {
                            totalWeighingTimeSecs += o.OrderLines.Where(opt => opt.S1DateTime != null && opt.S2DateTime != null)
                                .Sum(order => Math.Abs(Convert.ToDouble(((DateTime)order.S2DateTime - (DateTime)order.S1DateTime).TotalSeconds)));
                            locationSummary.Tickets.Add(new LocationSummaryTicketView(o));
                        });

                        locationSummary.TotalWeighingTimeElapsed = TimeSpan.FromSeconds(totalWeighingTimeSecs).ToString();

                        return locationSummary;
                    }
                }));
            }

            // The response is only sent after every per-location task has finished.
            IW8LocationSummaryView[] results = await Task.WhenAll(tasks);
            return Ok(results);
        }

        /// <summary>
        /// Retrieve a single location that the session has access to
        /// </summary>
        /// <param name="yardId">The location Id to retrieve</param>
        /// <returns>
        /// <see cref="IW8LocationView"/>
        /// </returns>
        [ProducesResponseType(typeof(IW8LocationView[]), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [HttpGet("{yardId}")]
        public IActionResult GetLocation([FromRoute] int yardId) {
            // The location is taken from the session account's own list, so only locations
            // attached to that account can be returned.
            AuthResult authResult = _authSvc.Authorize(Request, yardId);
            IW8Locations location = authResult.AuthedAccount.Locations.FirstOrDefault(opt => opt.Id == yardId);
            return Ok(new IW8LocationView(location));
        }

        /// <summary>
        /// Retrieve a summary of a single location, including Ticket statistics, if requested
        /// </summary>
        /// <param name="yardId">The location to retrieve the summary for</param>
        /// <param name="startDate">The start date for stats</param>
        /// <param name="endDate">The end date for stats</param>
        /// <param name="departmentId">A filter on departments to retrieve stats for</param>
        /// <param name="userId">An optional filter on the user that created the tickets</param>
        /// <param name="userName">An optional filter on the user that created the tickets if a userId isn't available</param>
        /// <param name="ticketStatus">The ticket status to filter by (defaults to `2`)</param>
        /// <returns>
        /// <see cref="IW8LocationSummaryView"/>
        /// </returns>
        [ProducesResponseType(typeof(IW8LocationSummaryView), 200)]
        [HttpGet("{yardId}/TicketSummary")]
        public IActionResult GetLocationSummary([FromRoute] int yardId,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] int? departmentId = null,
            [FromQuery] int? userId = null,
            [FromQuery] string userName = null,
            [FromQuery] bool showDeleted = false,
            [FromQuery] int? ticketStatus = 2) {
            AuthResult authResult = _authSvc.Authorize(Request, yardId);
            // The context is created from yardId alone and is disposed when the using block ends.
            // A null context yields a 500, and missing Read permission on the location throws.
            using (WeighingSystemContext dbCtx = new DBAccess().GetContext(yardId)) {
                if (dbCtx == null)
                    return StatusCode(500, new ErrorResultView { ErrorReason = "Unable to create context for WeighingSystem" });
                else if (!authResult.HasObjectPermission(authResult.AuthedAccount.Locations.FirstOrDefault(opt => opt.Id == yardId), AuthTablePermissions.Read))
                    throw new InsufficientPermissionsException("User does not have read permissions for this location");

                // Unlike the all-locations endpoint, the status filter here is optional, and User
                // is loaded for the ticket views.
                IQueryable<Orders> prelimQuery = dbCtx.Orders.Include(opt => opt.OrderLines).Include(opt => opt.User);

                if (startDate != null) {
                    prelimQuery = prelimQuery.Where(ticket => (ticket.DeliveryDate != null ? ticket.DeliveryDate >= startDate :
                    (ticket.FinishedDateTime != null ? ticket.FinishedDateTime >= startDate : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime >= startDate : ticket.S2DateTime >= startDate))
                    ));
                }

                if (endDate != null) {
                    prelimQuery = prelimQuery.Where(ticket => (ticket.DeliveryDate != null ? ticket.DeliveryDate <= endDate :
                    (ticket.FinishedDateTime != null ? ticket.FinishedDateTime <= endDate : (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null ? ticket.S1DateTime <= endDate : ticket.S2DateTime <= endDate))
                    ));
                }

                if (!showDeleted)
                    prelimQuery = prelimQuery.Where(opt => opt.RecordDeleted != true);

                if (ticketStatus != null)
                    prelimQuery = prelimQuery.Where(order => order.Status == ticketStatus.Value);

                if (departmentId != null)
                    prelimQuery = prelimQuery.Where(opt => opt.DepartmentId == departmentId);

                // userId takes precedence over userName. A case-insensitive name that matches
                // nobody gives 0, so only orders with UserId 0 match. SingleOrDefault throws
                // InvalidOperationException if several users share the name.
                if (userId != null)
                    prelimQuery = prelimQuery.Where(opt => opt.UserId == userId.Value);
                else if (!string.IsNullOrEmpty(userName)) {
                    userId = dbCtx.Users.Where(opt => opt.Name.ToUpper() == userName.ToUpper()).Select(opt => opt.Id).SingleOrDefault();
                    prelimQuery = prelimQuery.Where(opt => opt.UserId == userId.Value);
                }

                List<Orders> tickets = prelimQuery.ApplyAuthFilters(authResult, yardId).ToList();
                IW8Locations location = authResult.AuthedAccount.Locations.FirstOrDefault(opt => opt.Id == yardId);

                IW8LocationSummaryView locationSummary = new IW8LocationSummaryView {
                    LocationId = yardId,
                    LocationName = location.Name,
                    LocationMediaPath = location.Cdnurl,
                    TotalTicketCount = tickets.Count(),
                    TotalVehiclesWeighed = tickets.Where(opt => opt.VehicleId != null).Count(),
                    TotalWeighingTimeElapsed = string.Empty,
                    Tickets = new List<LocationSummaryTicketView>(),
                };

                double totalWeighingTimeSecs = 0;
                // Scale Ids from both weighings of every line are collected and de-duplicated.
                // IW8Scales is then queried once for all of them instead of once per line.
                List<string> scaleIds = new();

                tickets.ForEach(o => {
                    totalWeighingTimeSecs += o.OrderLines.Where(opt => opt.S1DateTime != null && opt.S2DateTime != null)
                        .Sum(order => Math.Abs(Convert.ToDouble(((DateTime)order.S2DateTime - (DateTime)order.S1DateTime).TotalSeconds)));
                    locationSummary.Tickets.Add(new LocationSummaryTicketView(o));
                    scaleIds.AddRange(o.OrderLines.Select(opt => opt.S1ScaleId));
                    scaleIds.AddRange(o.OrderLines.Select(opt => opt.S2ScaleId));
                });

                scaleIds = scaleIds.Distinct().ToList();

                var scaleDict = _iw8Ctx.IW8Scales.Where(opt => scaleIds.Contains(opt.ScaleId))
                    .Select(opt => new { opt.ScaleId, opt.Name, opt.LastContact }).ToList();

                // Scale details on each line view are filled from that lookup. A scale with no
                // match keeps a null name and LastContact, but still gets this location's Id and
                // name.
                foreach (LocationSummaryTicketView ticketView in locationSummary.Tickets) {
                    foreach (LocationSummaryLineView orderLine in ticketView.OrderLines) {
                        if (orderLine.S1_ScaleDetails != null) {
                            var scaleData = scaleDict.FirstOrDefault(opt => opt.ScaleId == orderLine.S1_ScaleDetails.ScaleId);
                            orderLine.S1_ScaleDetails.ScaleName = scaleData?.Name;
                            orderLine.S1_ScaleDetails.LocationId = yardId;
                            orderLine.S1_ScaleDetails.LocationName = location.Name;
                            orderLine.S1_ScaleDetails.LastContact = scaleData?.LastContact;
                        }

                        if (orderLine.S2_ScaleDetails != null) {
                            var scaleData = scaleDict.FirstOrDefault(opt => opt.ScaleId == orderLine.S2_ScaleDetails.ScaleId);
                            orderLine.S2_ScaleDetails.ScaleName = scaleData?.Name;
                            orderLine.S2_ScaleDetails.LocationId = yardId;
                            orderLine.S2_ScaleDetails.LocationName = location.Name;
                            orderLine.S2_ScaleDetails.LastContact = scaleData?.LastContact;
                        }
                    }
                }

                locationSummary.TotalWeighingTimeElapsed = TimeSpan.FromSeconds(totalWeighingTimeSecs).ToString();

                return Ok(locationSummary);
            }
        }


        /// <summary>
        /// Uploads an updated XSD dbStructure to the RunTime folder
        /// </summary>
        /// <param name="yardId">The location Id to upload the file for</param>
        /// <param name="dbStructure">The XSD file to add</param>
        /// <param name="useAsDefault">Whether to upload as a new default DbStructure (Note: Only Telretia employees
        /// can upload a new DbStructure that replaces the one already in the system... this is because this replaces
        /// the default in the system for all customers that do not have their own customized DbStructure in the system</param>
        /// <returns>An empty response with a 204 or 201 status code</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost("{yardId}/dbstructure")]
        public IActionResult OnPostXSD([FromRoute] int yardId, [FromForm] IFormFile dbStructure, [FromQuery] bool useAsDefault = false) {
            // A Location_User account always uploads for its single location, whatever yardId
            // says. Single throws if that account has zero or several locations. Other accounts
            // must have yardId in their location list.
            AuthResult authResult = _authSvc.Authorize(Request);

            IW8Locations location = null;

            if (authResult.AuthedAccount.AccountType == AccountType.Location_User)
                location = authResult.AuthedAccount.Locations.Single();
            else
                location = authResult.AuthedAccount.Locations.SingleOrDefault(location => location.Id == yardId);

            if (location == null)
                throw new InsufficientPermissionsException("Session does not have access to the requested location");

            bool createdOrUpdated = false;
            // The folder is relative to the current working directory and is created on the first
            // upload.
            string directoryPath = Path.Combine(Directory.GetCurrentDirectory(), "RunTime", "DbStructures");

            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            using (MemoryStream ms = new()) {
                // The upload is copied into memory so it can be read several times: for the
                // version, for writing and for comparisons.
                dbStructure.CopyTo(ms);

                // Only Telretia employees can replace a default. Anyone else who passes
                // useAsDefault=true goes through the per-location branch.
                if (useAsDefault && authResult.IsTelretiaEmployee) {
                    string curDbVersion = XSDUtilities.GetDbVersion(ms);
                    // The default file is named after the version read from the XSD.
                    // IsInsideFolder rejects versions that would leave the folder. For example,
                    // "/../../a" gives "DbStructure_/../../a.xsd", which resolves above
                    // DbStructures and returns 400.
                    string defaultFilePath = Path.Combine(directoryPath, $"DbStructure_{XSDUtilities.GetDbVersion(ms)}.xsd");

                    if (!IsInsideFolder(directoryPath, defaultFilePath))
                        return BadRequest(new ErrorResultView { ErrorReason = "The DbStructure file contains an invalid database version" });

                    System.IO.File.WriteAllBytes(defaultFilePath, ms.ToArray());
                    createdOrUpdated = true;

                    // After a new default is written, each per-location file whose version equals
                    // the new one and whose content compares equal to it is deleted.
                    string[] lDbStructureFiles = Directory.GetFiles(directoryPath).Where(fileName => Path.GetFileName(fileName).StartsWith("DbStructure_L")).ToArray();
                    foreach (string fileName in lDbStructureFiles) {
                        using (FileStream fs = System.IO.File.OpenRead(fileName)) {
                            if (curDbVersion == XSDUtilities.GetDbVersion(fs) && XSDUtilities.Compare(
                                    ms,
                                    fs
                                    )) {
                                // The read handle is released before File.Delete, because the
                                // using block would only dispose it after the delete.
                                fs.Close();
                                fs.Dispose();
                                System.IO.File.Delete(fileName);
                            }
                        }
                    }
                } else {
                    DBAccess dbAccess = new(_iw8Ctx);
                    // The current version is read from the location's live database, using the
                    // connection string that DBAccess resolves for the location Id.
                    string connStr = dbAccess.ConnectionString(location.Id);

                    string curLocationDbStructure = dbAccess.GetDbVersion(connStr);

                    string dsDbStructure = XSDUtilities.GetDbVersion(ms);

                    // Both versions become integers by removing dots and right-padding to six
                    // digits. For example, "1.2.3" becomes 123000. Any non-digit character makes
                    // Convert.ToInt32 throw FormatException.
                    int minLocationVersion = Convert.ToInt32(curLocationDbStructure.Replace(".", "").PadRight(6, '0'));
                    int maxLocationVersion = Convert.ToInt32(dsDbStructure.Replace(".", "").PadRight(6, '0'));

                    // This is true whenever the numbers differ, and then the upload is stored as
                    // the location's own file. When they are equal, an upload identical to the
                    // default of that version removes the location's file (204). Anything else is
                    // stored (201).
                    if (maxLocationVersion < minLocationVersion || maxLocationVersion > minLocationVersion) {
                        System.IO.File.WriteAllBytes(Path.Combine(directoryPath, $"DbStructure_L{location.Id}.xsd"), ms.ToArray());
                        createdOrUpdated = true;
                    } else if (MatchesDefaultSchema(ms)) {
                        if (System.IO.File.Exists(Path.Combine(directoryPath, $"DbStructure_L{location.Id}.xsd"))) {
                            System.IO.File.Delete(Path.Combine(directoryPath, $"DbStructure_L{location.Id}.xsd"));
                        }
                    } else {
                        System.IO.File.WriteAllBytes(Path.Combine(directoryPath, $"DbStructure_L{location.Id}.xsd"), ms.ToArray());
                        createdOrUpdated = true;
                    }

                }

            }

            // 201 with an empty location is returned when a file was written. Otherwise 204, which
            // includes the case where only the location's file was deleted.
            if (createdOrUpdated)
                return Created(string.Empty, null);
            else
                return NoContent();
        }


        /// <summary>
        /// Looks up the default file named after the version read from the stream. It returns false
        /// when the version is empty, the path leaves the folder or the file is absent. Otherwise
        /// it returns the result of XSDUtilities.Compare.
        /// </summary>
        private bool MatchesDefaultSchema(MemoryStream dbStructure) {
            string sourceDbVersion = XSDUtilities.GetDbVersion(dbStructure);

            if (string.IsNullOrEmpty(sourceDbVersion))
                return false;

            string defaultDbStructurePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(),
                "RunTime",
                "DbStructures",
                $"DbStructure_{sourceDbVersion}.xsd"
                );

            if (!IsInsideFolder(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "RunTime", "DbStructures"), defaultDbStructurePath))
                return false;

            if (!System.IO.File.Exists(defaultDbStructurePath))
                return false;

            return XSDUtilities.Compare(dbStructure, System.IO.File.OpenRead(defaultDbStructurePath));
        }

        private static bool IsInsideFolder(string folder, string path) {
            // Both paths are normalised with GetFullPath, and the root gets a trailing separator
            // so a sibling folder does not pass the prefix test. For example, root
            // ".../DbStructures/" rejects ".../DbStructuresX/a.xsd". The comparison is ordinal, so
            // it is case-sensitive.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
    }
}
