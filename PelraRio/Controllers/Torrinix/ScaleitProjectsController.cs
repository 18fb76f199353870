/*
 * Serves the project records of each yard's weighing-system database through a JSON API: it lists
 * projects with resolved unit prices, creates and updates them, soft-deletes them and hands out
 * the next reference number. Each action first calls Authorize on the controller's
 * TelretiaAuthorization instance for the yard. It then opens its own yard context via
 * DBAccess().GetContext(yardid), disposed when the action ends. Reads are narrowed by
 * authResult.FilterQuery, and writes go through SaveChanges(authResult, yardid). In create and
 * update, an UnauthorizedAccessException from that save becomes a 403 body built from
 * authResult.Sanitize().
 */
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Security.Claims;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Security.Models;
using System.Data.SqlClient;
using Newtonsoft.Json;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Common.Enums.Pricing;

namespace PelraRio.Controllers.Torrinix
{
    /// <summary>
    /// Every action takes the yard ID as the route segment after api/scaleit/v1/projects, and that
    /// ID selects both the database and the authorization scope.
    /// </summary>
    [FormatFilter]
    [Route("api/scaleit/v1/projects")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitProjectsController : Controller
    {
        /// <summary>
        /// Built once per controller instance and used by every action to authorize the request and
        /// later to filter queries and check saves.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;

        /// <summary>
        /// Only the settings/security context is injected; yard databases are opened per request
        /// through DBAccess rather than injected.
        /// </summary>
        public ScaleitProjectsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// Converts a unit price to the default measurement unit.
        /// </summary>
        /// <param name="unitPrice">The price in its current unit.</param>
        /// <param name="ID">The ID of the unit the price is expressed in</param>
        /// <param name="yardid">Yard ID</param>
        /// <returns>The converted price</returns>
        private decimal? PriceToDefaultMU(decimal unitPrice, int? ID, int yardid)
        {
            // Starts as the given price and is returned unchanged unless the unit is in the mass
            // category.
            Decimal? unitPriceDMU = unitPrice;
            // Without a unit ID the result is 0, not the input price.
            if (!ID.HasValue)
            {
                return 0;
            }
            using (var context = new DBAccess().GetContext(yardid))
            {
                // The default unit ID is read from the AppSettings row named "AppUnit" and
                // converted with Convert.ToInt32; SingleOrDefault throws if more than one such row
                // exists.
                var UnitID = (from ap in context.AppSettings
                              where ap.Name == "AppUnit"
                              select ap.Value).SingleOrDefault();
                //Get Unit Base Factor
                var DMUBaseFactor = (from ap in context.Units
                                     where ap.Id == Convert.ToInt32(UnitID)
                                     select ap.BaseFactor).SingleOrDefault();
                // Base factors of the default unit and of the price's unit, looked up separately
                // by ID.
                var MUBaseFactor = (from ap in context.Units
                                    where ap.Id == Convert.ToInt32(ID)
                                    select ap.BaseFactor).SingleOrDefault();
                //Category 0= weight, 1 = length, 2 = Volume

                int? MUCategory = (from ap in context.Units
                                   where ap.Id == Convert.ToInt32(ID)
                                   select ap.Category).SingleOrDefault();

                // Mass conversion first divides by the price unit's base factor to get a price per
                // base unit, then multiplies by the default unit's factor. For example, 50 per
                // unit with base factor 1000 and a default unit with factor 1 gives 50 / 1000 * 1
                // = 0.05.
                if (MUCategory == (int)UnitCategory.Mass) //No conversion for products of other dimensions
                {
                    unitPriceDMU = (unitPriceDMU / MUBaseFactor) * DMUBaseFactor;
                }
                return unitPriceDMU;
            }
        }

        /// <summary>
        /// Internal method to get next available project reference number
        /// </summary>
        /// <param name="_context">WeighingSystem context</param>
        /// <returns>Next available reference number</returns>
        private int NextRefNo(WeighingSystemContext _context)
        {
            // Numbering is yard-wide: the highest RefNo plus one. The nullable cast makes Max
            // return null on an empty table, so the first number is 1.
            return (_context.Projects.Max(m => (int?)m.RefNo) ?? 0) + 1;
        }

        private bool ProjectExists(int id, WeighingSystemContext _context)
        {
            // Used after a concurrency failure to tell a missing row apart from a real conflict.
            return _context.Projects.Any(e => e.Id == id);
        }

        
        
        /// <summary>
        /// Gets projects for a given yard ID, date range, and optionally vehicle registration number and/or department ID.
        /// </summary>
        /// <param name="yardid">The yard ID for which the projects are to be fetched. Resides in route.</param>
        /// <param name="startDate">The start date for the date range. If not provided, will default to 1973-12-31</param>
        /// <param name="endDate">The end date for the date range. If not provided, will default to the max value of <see cref="DateTime"/></param>
        /// <param name="clientid">The third party ID to search for. Can return multiple projects.</param>
        /// <param name="regno">Vehicle registration number. The third party owning the vehicle overrides the third party ID option.</param>
        /// <param name="departmentId">The department ID, if any. Projects that have a <see cref="DepartmentProjectRestrictions"/> with this department ID will not be returned, if set</param>
        /// <returns>A list of projects.</returns>
        [HttpGet("{yardid}", Name = "GetProjects")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> GetProjects(int yardid, [FromQuery] int clientid, [FromQuery] string regno, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate, [FromQuery] int? departmentId = null)
        {
            // The result is kept because it later narrows the query through FilterQuery.
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(Projects), AuthTablePermissions.Read);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var context = new DBAccess().GetContext(yardid))
            {

                // Model binding leaves an absent DateTime query value at DateTime.MinValue, so
                // that value is read as "no bound given".
                if (endDate == DateTime.MinValue) // if endDate not specified, set to max date
                {
                    endDate = DateTime.MaxValue;
                }
                if (startDate == DateTime.MinValue) // if startDate not specified, set to 1973-12-31
                {
                    startDate = Convert.ToDateTime("1973-12-31");
                }

                // Related records are loaded so their names can be flattened into the response.
                // The base filter drops soft-deleted rows and bounds RecordCreated inclusively at
                // both ends.
                var projectsQuery = context.Projects.Include(opt => opt.Product.Unit)
                                              .Include(opt => opt.PriceList)
                                              .Include(opt => opt.PostCodes)
                                              .Include(opt => opt.Client)
                                              .Include(opt => opt.ProjectHaulier)
                                              .Include(opt => opt.ProjectType)
                                              .Where(opt => opt.RecordDeleted == false && (opt.RecordCreated >= startDate && opt.RecordCreated <= endDate));

                // A registration number replaces any clientid with the owner of a matching vehicle
                // that has an owner set. When no such vehicle exists, the request fails with
                // EntityNotFoundException.
                if (!string.IsNullOrEmpty(regno))
                {
                    var vehicles = context.Vehicles
                                    .Select(m => new { OwnerId = m.OwnerId, RegNo = m.RegNo })
                                    .Where(m => m.RegNo == regno && m.OwnerId != null);

                    if (vehicles.Count() == 0)
                    {
                        throw new EntityNotFoundException();
                    }
                    // With several matching vehicles, the first row returned decides the client,
                    // and no ordering is applied.
                    clientid = Convert.ToInt32(vehicles.ToList()[0].OwnerId);
                    projectsQuery = projectsQuery.Where(t => t.ClientId == clientid);
                }

                // A clientid of 0 means no client filter.
                if (clientid != 0)
                {
                    projectsQuery = projectsQuery.Where(t => t.ClientId == clientid);
                }

                if (departmentId.HasValue)
                {
                    // Restricted IDs for the department are fetched first and sent to the query as
                    // a list; an empty list leaves every project in.
                    var restrictedProjectIds = context.DepartmentProjectRestrictions.Where(opt => opt.DepartmentId == departmentId.Value)
                                                                    .Select(opt => opt.ProjectId)
                                                                    .ToList();

                    projectsQuery = projectsQuery.Where(p => !restrictedProjectIds.Contains(p.Id));
                }

                // The authorization filter is applied before ToList runs the query, so only rows
                // the caller may see are loaded.
                var projects = authResult.FilterQuery(projectsQuery, yardid).ToList();

                // All non-deleted price list details are loaded once and matched in memory per
                // project, instead of one query per project.
                var priceListDetails = context.PriceListDetails.Where(opt => opt.RecordDeleted == false).ToList();

                var projectsViewModel = new List<object>();
                projects.ForEach((Projects proj) =>
                {
                    // The price starts as the product's unit price, or 0 without a product. It is
                    // replaced by the detail row for the project's product in the project's price
                    // list, falling back to the client's price list. For example, a project with
                    // no PriceListId whose client has list 4 and product 9 uses the detail
                    // (ProductId 9, PriceListId 4) if one exists.
                    Decimal unitPrice = proj.Product?.UnitPrice ?? 0.0m;
                    var priceListId = proj.PriceListId ?? proj.Client?.PriceListId;
                    if (priceListId != null && proj.ProductId != null)
                    {
                        var listDetail = priceListDetails.FirstOrDefault(opt => opt.ProductId == proj.ProductId && opt.PriceListId == priceListId);
                        if (listDetail != null)
                        {
                            unitPrice = listDetail.Value;
                        }
                    }
                    // Anonymous objects fix the JSON shape: camelCase keys and names of related
                    // records instead of nested objects. unitPrice here is the resolved price, not
                    // the product's own.
                    projectsViewModel.Add(new
                    {
                        id = proj.Id,
                        refNo = proj.RefNo,
                        recordCreated = proj.RecordCreated,
                        recordDeleted = proj.RecordDeleted,
                        name = proj.Name,
                        telSms = proj.TelSms,
                        address1 = proj.Address1,
                        address2 = proj.Address2,
                        postOffice = proj.PostOffice,
                        state = proj.State,
                        postCodes = proj.PostCodes?.PostCode,
                        code = proj.Code,
                        clientId = proj.ClientId,
                        client = proj.Client?.Name,
                        projectHaulierId = proj.ProjectHaulierId,
                        projectHaulier = proj.ProjectHaulier?.Name,
                        taxExempt = proj.TaxExempt,
                        priceListId = proj.PriceListId,
                        priceList = proj.PriceList?.Name,
                        projectTypeId = proj.ProjectTypeId,
                        projectType = proj.ProjectType?.Name,
                        productId = proj.ProductId,
                        product = proj.Product?.Name,
                        orderedQuantity = proj.OrderedQuantity,
                        orderText = proj.OrderTxt,
                        unitPrice = unitPrice,
                        unitSymbol = proj.Product?.Unit.Symbol

                    });
                });

                // No matching projects gives 200 with an empty array.
                return Ok(projectsViewModel);
            }
        }
        /// <summary>
        /// Generates the next available project reference number for a given yard.
        /// </summary>
        /// <param name="yardid">Yard ID for which the project reference number is to be generated</param>
        /// <returns>Next available project reference number</returns>
        [HttpGet("{yardid}/nextrefno")]
        [ProducesResponseType(typeof(int), 200)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public IActionResult GetNextRefNo(int yardid)
        {
            // This Authorize overload takes a flag instead of a table and permission, and its
            // result is not used further.
            var authResult = this._authSvc.Authorize(this.Request, yardid, true);
            using (var context = new DBAccess().GetContext(yardid))
            {
                // Same yard-wide rule as NextRefNo. PostProjects instead numbers per client when a
                // client is given.
                return Ok((context.Projects.Max(m => (int?)m.RefNo) ?? 0) + 1);
            }
        }



        /// <summary>
        /// Updates a project
        /// </summary>
        /// <param name="projects">The project to update</param>
        /// <returns>Returns the updated project.</returns>
        [HttpPut("{yardid}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> PutProjects([FromRoute] int yardid, [FromBody] Projects projects)
        {
            // GetDatabaseValues reads the stored row by the posted key. It is null when no row
            // exists, and then the body is saved as sent without the defaults below.
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(Projects), AuthTablePermissions.Update);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {

                var databaseValues = _context.Entry(projects).GetDatabaseValues();
                Projects oldProjects = null;
                if (databaseValues != null)
                {
                    oldProjects = (Projects)databaseValues.ToObject();
                    // Version and creation time come from the stored row. RecordDeleted is forced
                    // to false, so updating a soft-deleted project restores it.
                    projects.RecordVersion = oldProjects.RecordVersion;
                    projects.RecordCreated = oldProjects.RecordCreated;
                    projects.RecordDeleted = false;
                    // A RefNo of 0 gets the yard-wide next number, not the per-client number
                    // PostProjects uses.
                    projects.RefNo = projects.RefNo == 0 ? NextRefNo(_context) : projects.RefNo; //Generate NextRefNo if RefNo number is not provided
                    projects.RecordEdited = DateTime.Now;
                    // Null flags become false and a null quantity becomes 0, matching the defaults
                    // PostProjects applies on create.
                    projects.IncludeTransport = (projects.IncludeTransport == null ? false : projects.IncludeTransport); //Make sure boolean fields are initialized properly
                    projects.IsGeneric = (projects.IsGeneric == null ? false : projects.IsGeneric);
                    projects.AutoAddScheduledProducts = (projects.AutoAddScheduledProducts == null ? false : projects.AutoAddScheduledProducts);
                    projects.OrderedQuantity = projects.OrderedQuantity ?? 0;
                }
                _context.Entry(projects).Property(o => o.RecordCreated).IsModified = false;
                _context.Entry(projects).Property(o => o.RecordVersion).IsModified = false;
                _context.Entry(projects).Property(o => o.Id).IsModified = false;
                // Marking the posted object Modified makes EF issue an UPDATE by its key instead
                // of an INSERT.
                _context.Entry(projects).State = EntityState.Modified; //Mark the entity as modified
                try
                {
                    // The save receives the authorization result. An UnauthorizedAccessException
                    // from it becomes a 403 whose reason is the inner exception's message when
                    // there is one.
                    _context.SaveChanges(authResult, yardid);

                }
                catch (UnauthorizedAccessException e)
                {
                    var sanitized = authResult.Sanitize();
                    sanitized.ErrorCode = 403;
                    sanitized.ErrorReason = e.InnerException != null ? e.InnerException.Message : e.Message;
                    return StatusCode(403, sanitized);
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A concurrency failure on a row that no longer exists becomes
                    // EntityNotFoundException; any other concurrency failure is rethrown
                    // unchanged.
                    if (!ProjectExists(projects.Id, _context))
                    {
                        throw new EntityNotFoundException();
                    }
                    else
                    {
                        throw;
                    }
                }
                // Responds 201 with the posted object, which now carries the server-set fields.
                return StatusCode(201, projects);
            }
        }


        /// <summary>
        /// Creates a new project
        /// </summary>
        /// <param name="project">The body of the project, in JSON, to save.</param>
        /// <returns>The new <see cref="Projects"/> object, with the new <see cref="Projects.Id"/> field</returns>
        [HttpPost("{yardid}")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> PostProjects(int yardid, [FromBody] Projects project)
        {
            // Creating is authorized with the Update permission, the same one PutProjects uses.
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(Projects), AuthTablePermissions.Update);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            using (var _context = new DBAccess().GetContext(yardid))
            {
                // Null flags and quantity get the same defaults as in PutProjects, so stored rows
                // never hold null for them.
                project.OrderedQuantity = project.OrderedQuantity ?? 0;
                project.IncludeTransport = (project.IncludeTransport == null ? false : project.IncludeTransport);
                project.IsGeneric = (project.IsGeneric == null ? false : project.IsGeneric);
                project.AutoAddScheduledProducts = (project.AutoAddScheduledProducts == null ? false : project.AutoAddScheduledProducts);
                // Values below 1 from the client mean "none" and become null so no foreign key is
                // written. A null ID compares false and stays null.
                if (project.ProjectTypeId < 1) //No project type selected
                {
                    project.ProjectTypeId = null;
                }
                if (project.ClientId < 1) //No Client Selected
                {
                    project.ClientId = null;
                }
                if (project.ProductId < 1) //No product selected
                {
                    project.ProductId = null;
                }
                if (project.PriceListId < 1) //No price list selected (custom Price)
                {
                    project.PriceListId = null;
                }
                // A RefNo of 0 asks the server to number the project.
                if (project.RefNo == 0) //RefNo not provided, generate it
                {
                    // With a client, the number is that client's highest RefNo plus one, counting
                    // soft-deleted projects too. FirstOrDefault yields 0 when the client has none,
                    // so its first project gets 1. For example, a client with RefNos 3 and 5 gets
                    // 6.
                    if ((project.ClientId ?? 0) > 0) //Client was specified
                    {
                        project.RefNo = _context.Projects.Where(proj => proj.ClientId == project.ClientId)
                                                         .OrderByDescending(proj => proj.RefNo)
                                                         .Select(proj => proj.RefNo)
                                                         .FirstOrDefault() + 1;
                    }
                    else //No client. All projects without a client are contained on Ref No 1 sequence
                    {
                        // Every project without a client gets RefNo 1, so RefNo does not tell such
                        // projects apart.
                        project.RefNo = 1;
                    }
                }

                _context.Projects.Add(project);

                try
                {
                    _context.SaveChanges(authResult, yardid);

                }
                catch (UnauthorizedAccessException e)
                {
                    var sanitized = authResult.Sanitize();
                    sanitized.ErrorCode = 403;
                    sanitized.ErrorReason = e.InnerException != null ? e.InnerException.Message : e.Message;
                    return StatusCode(403, sanitized);
                }
                catch (Exception e)
                {
                    // Any other save failure becomes a 500 carrying the exception in an
                    // ErrorResultView. PutProjects instead lets non-concurrency exceptions
                    // propagate.
                    return StatusCode(500, new ErrorResultView("Unable to write changes", "Exception thrown while attempting to write changes to database", e));
                }
            }

            // EF fills the generated key on save, so the returned project carries its new Id.
            return StatusCode(201, project);
        }


        /// <summary>
        /// Deletes a project.
        /// </summary>
        /// <param name="projects">The project to delete.</param>
        /// <returns>Returns the deleted project.</returns>
        [HttpDelete("{yardid}")]
		[ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorResultView), (int)HttpStatusCode.Forbidden)]
        public async Task<IActionResult> DeleteProject([FromRoute] int yardid, [FromBody] Projects projects)
        {
            // Only the Id of the posted body is used to find the row.
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(Projects), AuthTablePermissions.Delete);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            using (var _context = new DBAccess().GetContext(yardid))
            {
                // The lookup goes through FilterQuery, so a project the caller may not see is
                // reported as not found. Deleted rows are not excluded, so deleting again still
                // succeeds.
                var record = await authResult
                                .FilterQuery(_context.Projects.Where(opt => opt.Id == projects.Id), yardid)
                                .FirstOrDefaultAsync();

                if (record == null)
                {
                    throw new EntityNotFoundException();
                }
                // Soft delete: the row stays and is only flagged. GetProjects then leaves it out,
                // and PutProjects on it clears the flag again.
                record.RecordDeleted = true;
                _context.Projects.Update(record);
                // Unlike create and update, exceptions from this save are not caught here,
                // including UnauthorizedAccessException.
                _context.SaveChanges(authResult, yardid);
                return Ok(record);
            }
        }
    }
}
