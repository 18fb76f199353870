/*
 * Serves reads and writes of scale records, scoped to a company taken from the route. Every action
 * first authorizes the request and requires the authorized account to have at least one location
 * in that company, throwing a permissions exception otherwise; the model-state check runs only
 * after that. Listing builds one EF query, narrows it with optional filters and then either pages
 * it or returns every match. The single-record actions look a scale up by its ScaleId text plus
 * the route company.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers
{
    [FormatFilter]
    [Route("api/{companyId}/scales")]
    [ApiExplorerSettings(GroupName = "ScaletGeneral", IgnoreApi = true)]
    public class ScalesController : Controller
    {
        /// <summary>
        /// Shared database context; the constructor also builds the authorization helper over this
        /// same instance.
        /// </summary>
        private readonly iW8SettingsSecurityContext _context;
        private readonly TelretiaAuthorization _authSvc;

        public ScalesController(iW8SettingsSecurityContext context)
        {
            _context = context;
            _authSvc = new TelretiaAuthorization(context);
        }

        // GET: api/scales
        [HttpGet(Name = nameof(GetScales))]
        public async Task<IActionResult> GetScales
            ([FromRoute] int companyId, [FromQuery] int? locationId, [FromQuery] string scaleid, [FromQuery] DateTime? editedDate, [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
        {
            var authed = _authSvc.Authorize(Request);
            var account = authed.AuthedAccount;
            // An account with no location in companyId, or no authorized account at all, yields
            // null here and so the permissions exception below.
            var location = account?.Locations.FirstOrDefault(opt => opt.CompanyId == companyId);

            if (location == null)
                throw new InsufficientPermissionsException("You do not have permission to view this entity");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Name, Unit and Status are trimmed in the projection, and the company filter applies
            // to the projected rows, so the whole pipeline is translated into one database query.
            var scales = _context.IW8Scales.Select(m => new
            {
                Id = m.Id,
                CompanyId = m.CompanyId,
                RecordEdited = m.RecordEdited,
                LastContact = m.LastContact,
                ScaleId = m.ScaleId,
                LocationId = m.LocationId,
                name = m.Name.Trim(),
                Weight = m.Weight,
                unit = m.Unit.Trim(),
                status = m.Status.Trim(),
            })
                .Where(m => m.CompanyId == companyId);

            // Each optional filter is added only when its value is given, and the filters combine
            // as AND.
            if (locationId.HasValue)
            {
                scales = scales.Where(opt => opt.LocationId == locationId);
            }

            if (editedDate.HasValue)
            {
                // A scale whose RecordEdited is null never satisfies this comparison, so passing
                // editedDate hides records that were never edited, including newly posted ones.
                scales = scales.Where(opt => opt.RecordEdited >= editedDate);
            }

            // An empty scaleid is treated the same as a missing one.
            if (!string.IsNullOrEmpty(scaleid))
            {
                scales = scales.Where(m => m.ScaleId == scaleid);
            }

            // Paging needs both values; if only one is given, the full filtered list is returned
            // unpaged.
            if (page != null && pageSize != null)
            {
                SearchResultsView<object> results = new SearchResultsView<object>();
                // page is 1-based: page 3 with pageSize 20 skips 40 rows and takes the next 20.
                var pageQuery = scales.Skip((int)((page - 1) * pageSize)).Take((int)(pageSize));
                // TotalResults counts every filtered row in a query separate from the page itself,
                // so RecordsReturned is smaller than PageSize on a short last page.
                results.MetaData = new ResultsMetaView
                {
                    PageNumber = (int)page,
                    PageSize = (int)pageSize,
                    TotalResults = scales.Count()
                };
                var pageOfScales = await pageQuery.ToListAsync();
                results.MetaData.RecordsReturned = pageOfScales.Count();
                results.Results = pageOfScales.ToArray();
                return Ok(results);
            }

            // Without paging, every matching row is loaded synchronously.
            return Ok(scales.ToList());
        }
        [HttpGet("{scaleid}")]
        public async Task<IActionResult> GetScaleById([FromRoute] int companyId, [FromRoute] string scaleid)
        {
            var authed = _authSvc.Authorize(Request);
            var account = authed.AuthedAccount;
            var location = account?.Locations.FirstOrDefault(opt => opt.CompanyId == companyId);

            if (location == null)
                throw new InsufficientPermissionsException("You do not have permission to view this entity");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // This projection exposes LocationId under the name yardid and omits RecordEdited and
            // LastContact, so its shape differs from the rows of the list endpoint.
            var scale = await _context.IW8Scales.Select(m => new
            {
                m.Id,
                m.CompanyId,
                m.ScaleId,
                yardid = m.LocationId,
                name = m.Name.Trim(),
                m.Weight,
                unit = m.Unit.Trim(),
                status = m.Status.Trim(),
            })
                .FirstOrDefaultAsync(m => m.ScaleId == scaleid && m.CompanyId == companyId);

            // A missing ScaleId within the route company raises the not-found exception rather
            // than returning a 404 result.
            if (scale == null)
            {
                throw new EntityNotFoundException("Entity does not exist");
            }

            return Ok(scale);
        }
        [HttpPut("{scaleid}")]
        public async Task<IActionResult> PutIW8Scales([FromRoute] int companyId, [FromRoute] string scaleid, [FromBody] IW8Scales scale)
        {
            var authService = new TelretiaAuthorization(_context);
            var authed = authService.Authorize(Request);
            var account = authed.AuthedAccount;
            var location = account?.Locations.FirstOrDefault(opt => opt.CompanyId == companyId);

            if (location == null)
                throw new InsufficientPermissionsException("You do not have permission to view this entity");

            var scaleidEnc = scaleid;

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The ScaleId in the route must equal the one in the body; otherwise the response is
            // 400 with no body.
            if (scaleidEnc != scale.ScaleId)
            {
                return BadRequest();
            }

            // The tracked entity is loaded, and only Unit, Weight, Status and LastContact are
            // copied from the body; every other column, Name included, keeps its stored value.
            var currScale = _context.IW8Scales.FirstOrDefault(m => m.ScaleId == scaleidEnc && m.CompanyId == companyId);

            if (currScale != null)
            {
                currScale.Unit = scale.Unit;
                currScale.Weight = scale.Weight;
                currScale.Status = scale.Status;
                currScale.LastContact = scale.LastContact;
                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency conflict the scale is looked up again by ScaleId alone: if
                    // no such row remains the response is 404, otherwise the exception propagates.
                    if (!IW8ScalesExists(scaleidEnc))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else
                throw new EntityNotFoundException("Entity does not exist");
            return Ok();
        }

        // POST: api/Scales
        [HttpPost]
        public async Task<IActionResult> PostIW8Scales([FromRoute] int companyId, [FromBody] CreateScaleRequest scale)
        {
            var authService = new TelretiaAuthorization(_context);
            var authed = authService.Authorize(Request);
            var account = authed.AuthedAccount;
            var permittedLocation = account?.Locations.FirstOrDefault(opt => opt.CompanyId == companyId);

            if (permittedLocation == null)
                throw new InsufficientPermissionsException("You do not have permission to view this entity");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Location resolution: an explicit IW8LocationId wins; otherwise W8LocationId is
            // matched against a location's RefNo within the body's IW8CompanyId. If neither yields
            // an Id, the request gets a 400 with a reason.
            int? locationId = null;

            if (scale.IW8LocationId != null)
            {
                locationId = scale.IW8LocationId;
            }
            else if (scale.W8LocationId != null)
            {
                IW8Locations location = _context.IW8Locations.FirstOrDefault(opt => opt.RefNo == scale.W8LocationId && opt.CompanyId == scale.IW8CompanyId);
                locationId = location?.Id;
            }

            if (locationId == null)
            {
                return BadRequest(new ErrorResultView()
                {
                    ErrorReason = $"IW8LocationId or W8LocationId are either not provided or invalid"
                });
            }

            // CompanyId comes from the request body, not the route. RecordCreated and LastContact
            // take the current UTC time, and RecordEdited starts null.
            IW8Scales modelScale = new IW8Scales()
            {
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RecordEdited = null,
                CompanyId = scale.IW8CompanyId,
                LocationId = (int)locationId,
                Name = scale.Name,
                Unit = scale.Unit,
                Weight = scale.Weight,
                LastContact = DateTime.UtcNow,
                ScaleId = scale.ScaleId,
                Status = scale.Status
            };

            _context.IW8Scales.Add(modelScale);

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Exception e)
            {
                // Any save failure becomes a 500 whose ErrorReason embeds the full text of the
                // exception.
                return StatusCode(500, new ErrorResultView()
                {
                    ErrorReason = $"Exception Trown, unable to save scale to database -> {e}"
                });
            }

            return Ok();
        }
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteIW8Scales([FromRoute] int companyId, [FromRoute] string id)
        {
            var authed = _authSvc.Authorize(Request);
            var account = authed.AuthedAccount;
            var location = account?.Locations.FirstOrDefault(opt => opt.CompanyId == companyId);

            if (location == null)
                throw new InsufficientPermissionsException("You do not have permission to view this entity");

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // SingleOrDefaultAsync throws if more than one scale in the company shares this
            // ScaleId.
            var iW8Scales = await _context.IW8Scales.SingleOrDefaultAsync(m => m.ScaleId == id && m.CompanyId == companyId);
            if (iW8Scales == null)
            {
                return NotFound();
            }

            // The row is removed outright, and the response body is the entity as it was loaded
            // before removal.
            _context.IW8Scales.Remove(iW8Scales);
            await _context.SaveChangesAsync();

            return Ok(iW8Scales);
        }
        private bool IW8ScalesExists(string id)
        {
            return _context.IW8Scales.Any(e => e.ScaleId == id);
        }
    }
}
