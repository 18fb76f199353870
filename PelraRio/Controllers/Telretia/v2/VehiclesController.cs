/*
 * Serves paged lookups, single reads, creation, full updates and soft deletion of vehicle records,
 * plus a paged list of vehicle groups, each scoped to the yard in the route. Every action first
 * calls Authorize on a TelretiaAuthorization built over the injected settings context. It then
 * opens a per-yard database context from DBAccess, does its work and disposes that context at the
 * end of a using block. List actions stack optional Where filters on one IQueryable, count it,
 * then skip and take one page. Single-record actions load by Id, then check object permission on
 * the loaded row before reading or changing it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System.Net.Mime;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// The controller responsible for handling the retrieval and maintenance of ScaleIt vehicle data
    /// </summary>
    [ApiController]
    [Route("/api/Scaleit/v2/{yardId}/[controller]")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces(MediaTypeNames.Application.Json)]
    public class VehiclesController : ControllerBase
    {
        /// <summary>
        /// Built in the constructor from the same injected context. Every action calls it first,
        /// and all but the groups list keep the returned session for permission checks and saving.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;
        /// <summary>
        /// Settings context handed to DBAccess to reach the yard's own database; it is not queried
        /// directly in this controller.
        /// </summary>
        private readonly iW8SettingsSecurityContext _iw8Ctx;

        /// <summary>
        /// The constructor for the vehicles controller
        /// </summary>
        public VehiclesController(iW8SettingsSecurityContext context)
        {
            _iw8Ctx = context;
            _authSvc = new TelretiaAuthorization(context, null);
        }

        /// <summary>
        /// The endpoint responsible for retrieving a list of vehicle groups from the tenant database
        /// </summary>
        [HttpGet("Groups")]
        [ProducesResponseType(typeof(SearchResultsView<VehicleView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetVehicleGroups([FromRoute] int yardId, [FromQuery] string search, [FromQuery]bool showDeleted, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // Only the call itself gates this action; the returned session is not used further
            // here.
            _authSvc.Authorize(Request, yardId);

            SearchResultsView<VehicleGroupView> groupsSv = null;

            // Each request opens its own context on the yard's database and the using block
            // disposes it, so results must be materialized inside the block.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                // Starts an unexecuted query: the filters below only add Where clauses, and
                // nothing runs against the database until Count and ToArray.
                var groups = context.VehicleGroups.AsQueryable();

                // Soft-deleted groups are left out unless showDeleted is true.
                if (!showDeleted)
                {
                    groups = groups.Where(vehicle => vehicle.RecordDeleted == false);
                }

                // A null or empty search skips the text filter entirely.
                if (!string.IsNullOrEmpty(search))
                {
                    // The term is uppercased once and compared with uppercased columns, which
                    // makes the match case-insensitive. RefNo is matched as text, so "12" finds
                    // RefNo 12, 112 and 1203. Remarks must be non-empty before its branch is
                    // tested.
                    search = search.ToUpper();

                    groups = groups.Where(group =>
                        // Search by group.RefNo (int)
                        group.RefNo.ToString().Contains(search) ||

                        // Variations of group.Name (string)
                        group.Name.ToUpper().Contains(search) ||

                        // Variations of group.Remarks (string), check for null first
                        (!string.IsNullOrEmpty(group.Remarks) && group.Remarks.ToUpper().Contains(search))
                    );
                }

                // TotalResults counts every match before paging, while Results holds one page.
                // With 120 matches, page 3 and pageSize 50, the query skips 100 and takes the
                // remaining 20. ToArray runs the query while the context is still open.
                groupsSv = new SearchResultsView<VehicleGroupView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = groups.Count()
                    },
                    Results = groups.Skip((page - 1) * pageSize).Take(pageSize).Select(group => new VehicleGroupView(group)).ToArray()
                }; 
                // RecordsReturned is the size of this page (20 in the example above), not the
                // overall total.
                groupsSv.MetaData.RecordsReturned = groupsSv.Results.Count();
            }

            // Returns 200 after the context is disposed, which works because the page was already
            // turned into an array.
            return Ok(groupsSv);
        }

        /// <summary>
        /// The endpoint responsible for retrieving a list of vehicles from the tenant database
        /// </summary>
        /// <param name="yardId">The id of the yard associated with the request</param>
        /// <param name="search">Optionally specify a search string</param>
        /// <param name="regNo">Optionally specify a registration number</param>
        /// <param name="showDeleted">Optionally specify if the returned results should include 'deleted' vehicles</param>
        /// <param name="ids">Optionally specify a list of vehicle Id's</param>
        /// <param name="page">Optionally specify the page of results to retrieve</param>
        /// <param name="pageSize">Optionally specify the page size</param>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<VehicleView>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetVehicles([FromRoute] int yardId, [FromQuery] string search, [FromQuery] string regNo, [FromQuery] bool showDeleted = false, [FromQuery]int[] ids = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // The session is kept here because ApplyAuthFilters uses it further down.
            var session = _authSvc.Authorize(Request, yardId);

            SearchResultsView<VehicleView> vehicleSv = null;

            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                // Weight and owner rows are loaded eagerly together with each vehicle.
                var vehicles = context.Vehicles
                    .Include(vehicle => vehicle.VehicleWeights)
                    .Include(vehicle => vehicle.Owner).AsQueryable();

                // A null ids array and an empty one both skip this filter, since a null Count
                // compared with 0 is false. Otherwise only vehicles whose Id appears in the list
                // remain.
                if(ids?.Count() > 0)
                {
                    vehicles = vehicles.Where(vehicle => ids.Contains(vehicle.Id));
                }

                if (!showDeleted)
                { 
                    vehicles = vehicles.Where(vehicle => vehicle.RecordDeleted == false);
                }

                // Narrows to vehicles whose RegNo contains the uppercased regNo. Unlike the search
                // branch, the column itself is not uppercased here.
                if (!string.IsNullOrEmpty(regNo))
                {
                    regNo = regNo.ToUpper();

                    vehicles = vehicles.Where(vehicle => vehicle.RegNo.Contains(regNo));
                }

                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToUpper();
                    // Uses the same uppercase matching as the groups search, across RefNo as text,
                    // RegNo, and Email and Name when they are non-empty. When regNo and search are
                    // both given, they combine with AND.
                    vehicles = vehicles.Where(vehicle => 
                        // RefNo (int)
                        vehicle.RefNo.ToString().Contains(search) ||

                        // RegNo (string)
                        vehicle.RegNo.ToUpper().Contains(search) ||

                        // Email (string), check for null first
                        (!string.IsNullOrEmpty(vehicle.Email) && vehicle.Email.ToUpper().Contains(search)) ||

                        // Name (string), check for null first
                        (!string.IsNullOrEmpty(vehicle.Name) && vehicle.Name.ToUpper().Contains(search))
                    );
                }

                //Authorization check
                vehicles = vehicles.ApplyAuthFilters(session, yardId);

                // Count and page are taken after ApplyAuthFilters has narrowed the query, so
                // TotalResults reflects only the records that filter leaves. Paging works as in
                // the groups list.
                vehicleSv = new SearchResultsView<VehicleView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = vehicles.Count()
                    },
                    Results = vehicles.Skip((page - 1) * pageSize)
                                .Take(pageSize)
                                .Select(vehicle => new VehicleView(vehicle)).ToArray()
                };
                vehicleSv.MetaData.RecordsReturned = vehicleSv.Results.Length;
            } 
            return Ok(vehicleSv);
        }

        /// <summary>
        /// The endpoint responsible for retrieving the details of a specified vehicle from the tenant database
        /// </summary>
        /// <param name="yardId">The id of the yard associated with the request</param>
        /// <param name="vehicleId">The id of the record/vehicle to retrieve</param>
        [HttpGet("{vehicleId}")]
        [ProducesResponseType(typeof(VehicleView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetVehicleById([FromRoute] int yardId, [FromRoute]int vehicleId)
        {
            var session = _authSvc.Authorize(Request, yardId);
            VehicleView vehicleSv = null;

            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                // There is no RecordDeleted filter here, so a soft-deleted vehicle is still
                // returned by its id.
                var vehicle = context.Vehicles.FirstOrDefault(vehicle => vehicle.Id == vehicleId);
                if (vehicle == null)
                {
                    throw new EntityNotFoundException($"Unable to locate vehicle by id {vehicleId}");
                }

                // Existence is checked before permission, so a missing id gives the not-found
                // error whatever the session's rights. A found row then needs ReadRecords for this
                // yard.
                if (!session.HasObjectPermission(vehicle, AuthTablePermissions.ReadRecords, yardId))
                {
                    throw new InsufficientPermissionsException("Session does not have access to the specified entity");
                }

                vehicleSv = new VehicleView(vehicle);
            }

            return Ok(vehicleSv);
        }

        /// <summary>
        /// The endpoint responsible for creating a vehicle on the tenant database
        /// </summary>
        /// <param name="yardId">The id of the yard associated with the request</param>
        /// <param name="vehicleRequest">Details of the vehicle to create</param>
        [HttpPost]
        [ProducesResponseType(typeof(VehicleView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult CreateVehicle([FromRoute] int yardId, [FromBody] ModifyVehicleRequestV2 vehicleRequest)
        {
            var session = _authSvc.Authorize(Request, yardId);
            VehicleView vehicleSv = null;

            // The Any check guards the Max call, which throws on an empty sequence. Max spans all
            // rows, soft-deleted ones included: if the highest RefNo is 41, the new vehicle gets
            // 42, and an empty table starts at 1.
            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                //automatically increment the vehicles internal ref, if one was not supplied
                if (vehicleRequest.RefNo is null)
                {
                    // Check if there is at least one vehicle in the collection
                    if (context.Vehicles.Any(vehicle => vehicle.Id > 0))
                    {
                        // If there are vehicles, take the highest RefNo plus one
                        vehicleRequest.RefNo = context.Vehicles.Max(vehicle => vehicle.RefNo) + 1;
                    }
                    else
                    {
                        // If there are no vehicles, start at 1
                        vehicleRequest.RefNo = 1;
                    }
                }

                // The cast of RefNo to int cannot fail here, because RefNo was filled above when
                // null. Timestamps default to the current UTC time, RecordDeleted starts false and
                // a missing VehicleGroupId falls back to group 1. The remaining properties are
                // copied as sent, CompanyId included.
                var vehicle = new SQL.Databases.WeighingSystem.Vehicles
                {
                    RecordCreated = vehicleRequest.RecordCreated ?? DateTime.UtcNow,
                    RecordEdited = vehicleRequest.RecordEdited ?? DateTime.UtcNow,
                    RecordDeleted = false,
                    RefNo = (int)vehicleRequest.RefNo,
                    RegNo = vehicleRequest.RegNo,
                    Name = vehicleRequest.Name,
                    Email = vehicleRequest.Email,
                    CompanyId = vehicleRequest.CompanyId,
                    VehicleGroupId = vehicleRequest.VehicleGroupId ?? 1,
                    OwnerId = vehicleRequest.OwnerId,
                    OwnerText = vehicleRequest.OwnerText,
                    DriverText = vehicleRequest.DriverText,
                    InOrOut = vehicleRequest.InOrOut,
                    LastSubRecEdit = vehicleRequest.LastSubRecEdit,
                    UseSubRecords = vehicleRequest.UseSubRecords,
                    LastBackup = vehicleRequest.LastBackup,
                    ValidFromDate = vehicleRequest.ValidFromDate,
                    ValidToDate = vehicleRequest.ValidToDate,
                    ValidFromTime = vehicleRequest.ValidFromTime,
                    ValidToTime = vehicleRequest.ValidToTime,
                    ValidDays = vehicleRequest.ValidDays,
                    Year = vehicleRequest.Year,
                    Make = vehicleRequest.Make,
                    Model = vehicleRequest.Model,
                    Color = vehicleRequest.Color,
                    State = vehicleRequest.State,
                    Remarks = vehicleRequest.Remarks,
                    IsTrailer = vehicleRequest.IsTrailer,
                    WeighingsBeforeRetare = vehicleRequest.WeighingsBeforeRetare,
                    TelSms = vehicleRequest.TelSms,
                    VehicleImagePath = vehicleRequest.VehicleImagePath,
                    VehicleImage = vehicleRequest.VehicleImage,
                    TarePainted = vehicleRequest.TarePainted,
                    UseRetareSchedule = vehicleRequest.UseRetareSchedule,
                    RetareMonday = vehicleRequest.RetareMonday,
                    RetareTuesday = vehicleRequest.RetareTuesday,
                    RetareWednesday = vehicleRequest.RetareWednesday,
                    RetareThursday = vehicleRequest.RetareThursday,
                    RetareFriday = vehicleRequest.RetareFriday,
                    RetareSaturday = vehicleRequest.RetareSaturday,
                    RetareSunday = vehicleRequest.RetareSunday
                };

                context.Vehicles.Add(vehicle);

                // Saves through the SaveChanges overload that takes the session and yard; the
                // saved entity is then projected into the response view.
                context.SaveChanges(session, yardId);

                vehicleSv = new VehicleView(vehicle);
            }

            // Replies 201 with an empty location value and the created vehicle in the body.
            return Created(string.Empty, vehicleSv);
        }

        /// <summary>
        /// The endpoint responsible for updating a vehicle on the tenant database
        /// </summary>
        /// <param name="yardId">The id of the yard associated with the request</param>
        /// <param name="vehicleId">The id of the record/vehicle to update</param>
        /// <param name="vehicleRequest">The details of the vehicle to update</param>
        [HttpPut("{vehicleId}")]
        [ProducesResponseType(typeof(VehicleView), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 400)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult UpdateVehicle([FromRoute] int yardId, [FromRoute]int vehicleId, [FromBody] ModifyVehicleRequestV2 vehicleRequest)
        {
            // Authorize runs first. An invalid body then returns 400 with the ModelState errors
            // before any database context is opened.
            var session = _authSvc.Authorize(Request, yardId);

            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResultView(ModelState));
            }

            VehicleView vehicleSv = null;

            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                var vehicle = context.Vehicles.FirstOrDefault(vehicle => vehicle.Id == vehicleId);
                if (vehicle == null)
                {
                    throw new EntityNotFoundException($"Unable to locate vehicle by id {vehicleId}");
                }

                // AlterRecords permission is required, and it is checked only after the row has
                // been found.
                if (!session.HasObjectPermission(vehicle, AuthTablePermissions.AlterRecords, yardId))
                {
                    throw new InsufficientPermissionsException("Session does not have permission to complete the request");
                }


                // This is a full replacement rather than a patch. Apart from RefNo, which is kept
                // when null, each listed field takes the request's value, so an omitted property
                // overwrites the stored one with the request's default. RecordCreated and
                // RecordDeleted are not touched.
                vehicle.RefNo = vehicleRequest.RefNo ?? vehicle.RefNo;
                vehicle.RegNo = vehicleRequest.RegNo;
                vehicle.Name = vehicleRequest.Name;
                vehicle.Email = vehicleRequest.Email;
                // A CompanyId of 0 is stored as 1; any other value is kept as sent, so 7 stays 7.
                vehicle.CompanyId = vehicleRequest.CompanyId == 0 ? 1 : vehicleRequest.CompanyId;
                // A null group becomes group 1, the same fallback used at creation.
                vehicle.VehicleGroupId = vehicleRequest.VehicleGroupId ?? 1;
                vehicle.OwnerId = vehicleRequest.OwnerId;
                vehicle.OwnerText = vehicleRequest.OwnerText;
                vehicle.DriverText = vehicleRequest.DriverText;
                vehicle.InOrOut = vehicleRequest.InOrOut;
                vehicle.LastSubRecEdit = vehicleRequest.LastSubRecEdit;
                vehicle.LastBackup = vehicleRequest.LastBackup;
                vehicle.ValidFromDate = vehicleRequest.ValidFromDate;
                vehicle.ValidToDate = vehicleRequest.ValidToDate;
                vehicle.ValidFromTime = vehicleRequest.ValidFromTime;
                vehicle.ValidToTime = vehicleRequest.ValidToTime;
                vehicle.ValidDays = vehicleRequest.ValidDays;
                vehicle.Year = vehicleRequest.Year;
                vehicle.Make = vehicleRequest.Make;
                vehicle.Model = vehicleRequest.Model;
                vehicle.Color = vehicleRequest.Color;
                vehicle.State = vehicleRequest.State;
                vehicle.Remarks = vehicleRequest.Remarks;
                // Uses the caller's RecordEdited when one is sent, otherwise the current UTC time.
                vehicle.RecordEdited = vehicleRequest.RecordEdited ?? DateTime.UtcNow;
                vehicle.IsTrailer = vehicleRequest.IsTrailer;
                vehicle.WeighingsBeforeRetare = vehicleRequest.WeighingsBeforeRetare;
                vehicle.TelSms = vehicleRequest.TelSms;
                vehicle.VehicleImagePath = vehicleRequest.VehicleImagePath;
                vehicle.VehicleImage = vehicleRequest.VehicleImage;
                vehicle.TarePainted = vehicleRequest.TarePainted;
                // Nullable flags collapse to false when absent, so omitting RetareMonday clears a
                // stored true.
                vehicle.UseSubRecords = vehicleRequest.UseSubRecords ?? false;
                vehicle.UseRetareSchedule = vehicleRequest.UseRetareSchedule ?? false;
                vehicle.RetareMonday = vehicleRequest.RetareMonday ?? false;
                vehicle.RetareTuesday = vehicleRequest.RetareTuesday ?? false;
                vehicle.RetareWednesday = vehicleRequest.RetareWednesday ?? false;
                vehicle.RetareThursday = vehicleRequest.RetareThursday ?? false;
                vehicle.RetareFriday = vehicleRequest.RetareFriday ?? false;
                vehicle.RetareSaturday = vehicleRequest.RetareSaturday ?? false;
                vehicle.RetareSunday = vehicleRequest.RetareSunday ?? false;

                // Changes to the tracked entity are written by the session-aware SaveChanges
                // overload.
                context.SaveChanges(session, yardId);

                vehicleSv = new VehicleView(vehicle);
            }

            return Ok(vehicleSv);
        }

        /// <summary>
        /// The endpoint responsible for deleting a vehicle on the tenant database
        /// </summary>
        /// <param name="yardId">The id of the yard associated with the request</param>
        /// <param name="vehicleId">The id of the record/vehicle to delete</param>
        [HttpDelete("{vehicleId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult DeleteVehicle([FromRoute] int yardId, [FromRoute]int vehicleId)
        {
            var session = _authSvc.Authorize(Request, yardId);

            using (var context = new DBAccess(_iw8Ctx).GetContext(yardId))
            {
                // This is a soft delete: the row stays in the table and only its flags change.
                var vehicle = context.Vehicles.FirstOrDefault(vehicle => vehicle.Id == vehicleId);
                if (vehicle == null)
                {
                    // Unlike the other actions, a missing vehicle returns a 404 result directly
                    // here instead of throwing EntityNotFoundException.
                    return NotFound(new ErrorResultView("Entity Not Found", $"Unable to locate vehicle by id {vehicleId}", null));
                }

                if (!session.HasObjectPermission(vehicle, AuthTablePermissions.AlterRecords, yardId))
                {
                    throw new InsufficientPermissionsException("Session does not have permission to complete the request");
                }

                // Setting RecordDeleted hides the vehicle from the list endpoint unless
                // showDeleted is true, while GetVehicleById still finds it. RecordEdited stores
                // when the deletion happened.
                vehicle.RecordDeleted = true;
                vehicle.RecordEdited = DateTime.UtcNow;

                context.SaveChanges(session, yardId);
            }

            // Replies 204 with no body.
            return NoContent();
        }
    }
}
