/*
 * Serves a yard's vehicle records over HTTP: a filtered list with tare weights, the next reference
 * number, create, update and soft delete. Each action opens its own context through
 * DBAccess().GetContext(yardid), so the yard id in the route picks the database and the controller
 * holds no state between calls. The list reads two AppSettings rows, projects vehicles with their
 * undeleted weights, and then filters by registration number in memory. Post and Put overwrite
 * many flags with fixed values before saving. Delete only sets RecordDeleted, and the list then
 * leaves that vehicle out.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Utilities;
using PelraRio.Security;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Torrinix
{
    /// <summary>
    /// Hidden from the API explorer; every route below hangs off the vehicles base path and begins
    /// with the yard id.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/torrinix/v1/vehicles/")]
    [FormatFilter]
    public class TorrinixVehiclesController : Controller
    {
        #region Fields

        #endregion

        #region Constructors

        public TorrinixVehiclesController()
        {
        }

        #endregion

        #region Queries

        /// <summary>
        /// Returns 404 rather than an empty array when no vehicle is left after every filter;
        /// editedDate, regno and filterType are all optional.
        /// </summary>
        [HttpGet("{yardid}")]
        public async Task<IActionResult> GetTorrinixVehiclesQuery(int yardid,[FromQuery]string regno,[FromQuery] string filterType,[FromQuery] DateTime editedDate)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The context belongs to this request only and is disposed when the using block ends.
            using (var _context = new DBAccess().GetContext(yardid)) {
                string sUnit = string.Empty;
                string yardUnit = _context.AppSettings.Where(ap => ap.Name == "AppUnit").Select(app => app.Value).SingleOrDefault();
                switch (yardUnit)
                {
                    case "1":
                        sUnit = "tons";
                        break;
                    case "2":
                        sUnit = "kg";
                        break;
                    case "3":
                        sUnit = "g";
                        break;
                    case "4":
                        sUnit = "µg";
                        break;
                    case "5":
                        sUnit = "mcg";
                        break;
                    case "6":
                        sUnit = "pcs";
                        break;
                    case "7":
                        sUnit = "m³";
                        break;
                    case "8":
                        sUnit = "lbs";
                        break;
                    case "9":
                        sUnit = "oz";
                        break;
                    case "10":
                        sUnit = "h";
                        break;
                    case "11":
                        sUnit = "l";
                        break;
                    case "12":
                        sUnit = "tons";
                        break;
                    case "13":
                        sUnit = "tons";
                        break;
                    case "14":
                        sUnit = "yrd³";
                        break;
                }
                // A missing editedDate binds as DateTime.MinValue and is replaced here, so every
                // vehicle edited on or after 1973-12-31 passes the RecordEdited filter below.
                if (editedDate == DateTime.MinValue)
                {
                    editedDate = Convert.ToDateTime("1973-12-31");
                }

                // SingleOrDefault throws if more than one PaymentType row exists for department 1;
                // a null or unlisted value falls to the default and reads "None".
                string paymentType = _context.AppSettings.Where(ap => ap.Name == "PaymentType" && ap.DepartmentId == 1).Select(app => app.Value).SingleOrDefault();
                string sPaymentType;
                switch (paymentType)
                {
                    case "0":
                        sPaymentType = "None";
                        break;
                    case "1":
                        sPaymentType = "Cash";
                        break;
                    case "2":
                        sPaymentType = "Check";
                        break;
                    case "3":
                        sPaymentType = "Credit";
                        break;
                    default:
                        sPaymentType = "None";
                        break;
                }
                // Groups vehicles by Id and joins each group to its VehicleWeights by VehicleId,
                // giving one result per vehicle. An owner's PayMethod wins over the yard default
                // payment label. Owner Status 1 marks a client and 4 a hauler. Only undeleted
                // weights are listed. ToList runs the query, so the regno filters below work on
                // objects in memory.
                var vehicleList = _context.Vehicles.GroupBy(v => v.Id)
            .GroupJoin(
                _context.VehicleWeights,
                vGroup => vGroup.First().Id,
                vw => vw.VehicleId,
                (vGroup, vvw) => new 
                {
                    Id = vGroup.First().Id,
                    RecordCreated = vGroup.First().RecordCreated,
                    RecordEdited = vGroup.First().RecordEdited,
                    VehicleDeleted = vGroup.First().RecordDeleted,
                    WeightDeleted = vGroup.First().RecordDeleted,
                    RegNo = vGroup.First().RegNo == null? String.Empty : vGroup.First().RegNo,
                    Name = vGroup.First().Name == null? String.Empty : vGroup.First().Name,
                    OwnerId = vGroup.First().OwnerId,
                    OwnerName = vGroup.First().Owner != null? vGroup.First().Owner.Name: String.Empty,
                    isClient = vGroup.First().Owner != null ? vGroup.First().Owner.Status == 1 : false,
                    isHauler = vGroup.First().Owner != null ? vGroup.First().Owner.Status == 4 : false,
                    GroupName = vGroup.First() == null ? String.Empty : vGroup.First().VehicleGroup.Name,
                    PaymentType = vGroup.First().Owner == null? sPaymentType: vGroup.First().Owner.PayMethod.ToString(),
                    State = vGroup.First().State,
                    UseRetareScehdule = vGroup.First().UseRetareSchedule,
                    VehicleWeights = vvw.Where(vw => vw.RecordDeleted == false).Select(vw => new 
                    { 
                        UseCount = vw == null ? 0 : vw.UseCount,
                        TareWeight = vw == null ? 0 : vw.TareWeight,
                        TareDate = vw == null ? String.Empty : vw.TareDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        Remarks = vw == null ? String.Empty : vw.Remarks
                    })
                })
            .Where(v => v.VehicleDeleted == false && v.WeightDeleted == false &&  v.RecordEdited >= editedDate)
            .OrderBy(v => v.RecordCreated).ToList();


                // RegNo was already turned from null into an empty string in the projection, so
                // Contains cannot throw here. In non-exact mode the match is a case-sensitive
                // substring test, e.g. regno "AB1" matches "XAB12" but not "xab12". Any filterType
                // other than "exact", in any letter case, uses this substring mode.
                if (!string.IsNullOrEmpty(regno))
                {
                    if (filterType != null && filterType.ToLower() == "exact")
                    {
                        vehicleList = vehicleList.Where(m => m.RegNo == regno).ToList();
                    }
                    else
                    {
                        vehicleList = vehicleList.Where(m => m.RegNo.Contains(regno)).ToList();
                    }
                }
                if (vehicleList.Count() == 0)
                {
                    return NotFound();
                }
            return Ok(vehicleList);
            }
        }

        /// <summary>
        /// Orders by RefNo and takes the last value plus one, or 1 when the yard has no vehicles;
        /// e.g. stored RefNos 3 and 7 give 8. Deleted vehicles count too, and the number is only
        /// computed, not reserved.
        /// </summary>
        [HttpGet("{yardid}/nextrefno")]
        public int GetNextRefNo(int yardid)
        {
            int i = 0;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                i = _context.Vehicles.OrderBy(m => m.RefNo).Select(m => (int?)(m.RefNo + 1)).LastOrDefault() ?? 1;
            }
            return i;
        }
        #endregion

        #region Post
        /// <summary>
        /// The body supplies the vehicle; the fields set below replace whatever the client sent.
        /// The id passed to CreatedAtAction is not a parameter of the list action, so it ends up as
        /// a query string value in the Location header.
        /// </summary>
        [HttpPost("{yardid}")]
        public async Task<IActionResult> PostVehicles([FromRoute]int yardid, [FromBody] Vehicles vehicle)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // New vehicles always start undeleted, with no retare schedule, an empty Make, and
                // group and company 1.
                vehicle.RecordDeleted = false;
                vehicle.RecordEdited = DateTime.Now;
                vehicle.IsTrailer = false;
                vehicle.Make = string.Empty;
                vehicle.InOrOut = false;
                vehicle.UseSubRecords = false;
                vehicle.UseRetareSchedule = false;
                vehicle.RetareMonday = false;
                vehicle.RetareTuesday = false;
                vehicle.RetareWednesday = false;
                vehicle.RetareThursday = false;
                vehicle.RetareFriday = false;
                vehicle.RetareSaturday = false;
                vehicle.RetareSunday = false;
                vehicle.VehicleGroupId = 1;
                vehicle.CompanyId = 1;
                _context.Vehicles.Add(vehicle);
                await _context.SaveChangesAsync();
            }
            return CreatedAtAction("GetTorrinixVehiclesQuery", new { yardid, id = vehicle.Id }, vehicle);
        }
        #endregion

        /// <summary>
        /// The route id overrides any Id in the body. Stored values are read first so the
        /// concurrency token, creation date, company and name come from the database rather than
        /// from the body.
        /// </summary>
        [HttpPut("{yardid}/{id}")]
        public async Task<IActionResult> PutVehicle([FromRoute] int yardid, [FromRoute] int id, [FromBody] Vehicles vehicle)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Yard 0 is rejected before any context is opened.
            if (yardid == 0)
            {
                return BadRequest();
            }
            vehicle.Id = id;
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Reads the current row by key without loading it into the context; res is null
                // when no vehicle has this id.
                var res = _context.Entry(vehicle).GetDatabaseValues();
                Vehicles vehicleData = null;
                if (res != null) // Check Database Value
                {
                    vehicleData = (Vehicles)res.ToObject();
                    // Copying the stored RecordVersion lets the UPDATE's version check match the
                    // row as it is now.
                    vehicle.RecordVersion = (byte[])vehicleData.RecordVersion; // to avoid concurrency check error
                    vehicle.RecordCreated = vehicleData.RecordCreated; // to avoid Recordcreated being inserted as null
                    vehicle.CompanyId = vehicleData.CompanyId; // to avoid CompanyId being inserted as null
                    vehicle.Name = vehicleData.Name; // to avoid name being sent as empty or null
                    vehicle.RecordDeleted = false;
                    vehicle.RecordEdited = DateTime.Now;
                    vehicle.IsTrailer = false;
                    vehicle.Make = string.Empty;
                    vehicle.InOrOut = false;
                    vehicle.UseSubRecords = false;
                    vehicle.UseRetareSchedule = false;
                    vehicle.RetareMonday = false;
                    vehicle.RetareTuesday = false;
                    vehicle.RetareWednesday = false;
                    vehicle.RetareThursday = false;
                    vehicle.RetareFriday = false;
                    vehicle.RetareSaturday = false;
                    vehicle.RetareSunday = false;
                    vehicle.VehicleGroupId = 1;
                }
                _context.Entry(vehicle).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(vehicle).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(vehicle).Property(o => o.Id).IsModified = false;
                // Marks the whole vehicle as modified, so SaveChanges issues an UPDATE keyed on
                // id. If the row is missing, res was null, nothing was copied, and the update
                // affects zero rows, which raises DbUpdateConcurrencyException.
                _context.Entry(vehicle).State = EntityState.Modified;

                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // VehicleExists uses a fresh context. Zero rows for a missing id becomes 404;
                    // a real version conflict on an existing row is rethrown.
                    if (!VehicleExists(id, yardid))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // An update also answers with 201 and the same Location form as Post.
            return CreatedAtAction("GetTorrinixVehiclesQuery", new { yardid, id = vehicle.Id }, vehicle);

        }

        // DELETE: api/torrinix/v1/vehicles/yardid/id
        [HttpDelete("{yardid}/{id}")]
        public async Task<IActionResult> Delete(int yardid, int id)
        {
            // As in Put, yard 0 is refused with 400.
            if (yardid == 0)
            {
                return BadRequest();
            }
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // The lookup does not filter on RecordDeleted, so deleting an already deleted
                // vehicle succeeds again and returns it.
                var vehicles = await _context.Vehicles.SingleOrDefaultAsync(m => m.Id == id);
                if (vehicles == null)
                {
                    return NotFound();
                }
                // Soft delete: the row stays in the table, and the list query drops it through its
                // RecordDeleted filter.
                vehicles.RecordDeleted = true;

                // Update marks every property modified, so the whole tracked row is written back
                // along with the flag.
                _context.Vehicles.Update(vehicles);
                await _context.SaveChangesAsync();
                return Ok(vehicles);
            }
        }

        /// <summary>
        /// Opens its own context for the yard and counts soft-deleted rows as existing.
        /// </summary>
        private bool VehicleExists(int id, int yardid)
        {
            using (var _context = new DBAccess().GetContext(yardid))
            {
                return _context.Vehicles.Any(e => e.Id == id);
            }
        }
    }
}
