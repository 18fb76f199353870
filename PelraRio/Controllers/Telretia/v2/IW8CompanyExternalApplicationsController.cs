/*
 * Exposes company-scoped endpoints to list, read, create, replace, delete and execute external
 * application records. Each action first authorizes the request through the bundle's auth service
 * and requires access to the route's company; create, replace and delete also require the
 * administrator flag. Single-record lookups match both company id and application id, so a record
 * belonging to another company ends in EntityNotFoundException rather than being returned. All
 * reads and writes go through the injected bundle's DbContext, and the mutating actions commit
 * with one SaveChangesAsync at their end.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;

namespace PelraRio.Controllers.Telretia.v2
{
    [ApiController]
    [Route("api/telretia/v2/IW8Companies/{companyId}/ExternalApplications")]
    [ProducesErrorResponseType(typeof(ErrorResultView))]
    [Produces("application/json")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class IW8CompanyExternalApplicationsController : ControllerBase
    {
        /// <summary>
        /// Single injected dependency supplying both the auth service and the DbContext used by
        /// every action.
        /// </summary>
        private readonly iW8Bundle _iw8Bundle;
        public IW8CompanyExternalApplicationsController(iW8Bundle ixdero)
        {
            _iw8Bundle = ixdero; 
        }
        
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<IW8ExternalApplicationSlimView>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetExternalApplicationsAsync([FromRoute] int companyId, [FromQuery] string? search = null, [FromQuery] int page = 1, [FromQuery]int pageSize = 50)
        {
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            if (!authResult.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();
            
            var baseQuery = _iw8Bundle.DbContext.IW8ExternalApplications
                .Where(app => app.IW8CompanyID == companyId);

            // The search term is uppercased and then matched as a substring against either the
            // instance name or the instance URI; an empty or missing term leaves only the company
            // filter.
            if (!string.IsNullOrEmpty(search))
            {
                search = search.ToUpper();
                baseQuery = baseQuery
                    .Where(app => app.InstanceName.Contains(search)
                                  || app.InstanceURI.Contains(search));
            }
            
            SearchResultsView<IW8ExternalApplicationSlimView> returnVal = new()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = baseQuery.Count()
                },
                Results = await baseQuery.OrderBy(app => app.RecordCreated)
                    .Skip((page -1) * pageSize)
                    .Take(pageSize)
                    .Select(app => new IW8ExternalApplicationSlimView(app))
                    .ToArrayAsync()
            };
            // Can be smaller than PageSize on the last page: with 120 matches and pageSize 50,
            // page 3 returns 20.
            returnVal.MetaData.RecordsReturned = returnVal.Results.Length;
            
            return Ok(returnVal);
        }

        [HttpGet("{applicationId}")]
        [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetExternalApplicationByIdAsync([FromRoute] int companyId,
            [FromRoute] Guid applicationId)
        {
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            if (!authResult.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            // Filtering on the company as well as the id keeps an id from another company from
            // resolving here.
            IW8ExternalApplication externalApp = await _iw8Bundle.DbContext.IW8ExternalApplications.FirstOrDefaultAsync(app => app.IW8CompanyID == companyId && app.Id == applicationId);

            if (externalApp == null)
                throw new EntityNotFoundException();
            
            // The caller's administrator flag is passed to the view constructor, while the write
            // actions pass true because their callers already passed the administrator check.
            return Ok(new IW8ExternalApplicationView(externalApp, authResult.IsIW8Administrator));
        }
        
        [HttpPost]
        [ProducesResponseType(typeof(IW8ExternalApplicationView), StatusCodes.Status201Created)]
        public async Task<IActionResult> CreateExternalApplicationAsync([FromRoute] int companyId,
            [FromBody] IW8ExternalApplicationRequest request)
        {
            // Model validation runs before authorization, so an invalid body raises
            // InvalidInputException even for a caller who would be refused.
            if (!ModelState.IsValid)
                throw new InvalidInputException(ModelState);
            
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            if (!authResult.HasCompanyAccess(companyId) || !authResult.IsIW8Administrator)
                throw new InsufficientPermissionsException();

            // Names must be unique within a company regardless of case, since both sides are
            // uppercased; creating "Fleet" when "FLEET" exists in the same company is rejected.
            // Other companies may reuse the name.
            bool hasExistingApplication =
                _iw8Bundle.DbContext.IW8ExternalApplications.Any(app =>
                    app.InstanceName.ToUpper() == request.InstanceName.ToUpper() && app.IW8CompanyID == companyId);

            if (hasExistingApplication)
                throw new InvalidOperationException(
                    $"External application already exists by the name of {request.InstanceName}");

            // ApplicationID is taken from the request only here; the replace action never changes
            // it.
            IW8ExternalApplication newExApp = new()
            {
                InstanceName = request.InstanceName,
                InstanceURI = request.InstanceURI,
                Username = request.Username,
                Password = request.Password,
                APIToken = request.APIToken,
                RefreshToken = request.RefreshToken,
                ApplicationID = request.ApplicationId,
                IW8CompanyID = companyId
            };
            
            _iw8Bundle.DbContext.IW8ExternalApplications.Add(newExApp);

            await _iw8Bundle.DbContext.SaveChangesAsync();

            // Returns 201 with an empty location string and the new record, whose Id is available
            // after SaveChangesAsync.
            return Created(string.Empty, new IW8ExternalApplicationView(newExApp, true));
        }

        [HttpPut("{applicationId}")]
        [ProducesResponseType(typeof(IW8ExternalApplicationView), StatusCodes.Status200OK)]
        public async Task<IActionResult> ReplaceExternalApplicationAsync([FromRoute] int companyId,
            [FromRoute] Guid applicationId, [FromBody]IW8ExternalApplicationRequest request)
        {
            if (!ModelState.IsValid)
                throw new InvalidInputException(ModelState);
            
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            if (!authResult.HasCompanyAccess(companyId) || !authResult.IsIW8Administrator)
                throw new InsufficientPermissionsException();

            IW8ExternalApplication externalApp = await _iw8Bundle.DbContext.IW8ExternalApplications.FirstOrDefaultAsync(app => app.IW8CompanyID == companyId && app.Id == applicationId);

            if (externalApp == null)
                throw new EntityNotFoundException();

            // Replace overwrites the instance name, URI and credential fields from the request but
            // keeps ApplicationID and the company, and it does not run the duplicate-name check
            // that create does.
            externalApp.InstanceName = request.InstanceName;
            externalApp.InstanceURI = request.InstanceURI;
            externalApp.Username = request.Username;
            externalApp.Password = request.Password;
            externalApp.APIToken = request.APIToken;
            externalApp.RefreshToken = request.RefreshToken;

            // The entity was loaded through the tracked context, so saving persists the
            // assignments above without an explicit Update call.
            await _iw8Bundle.DbContext.SaveChangesAsync();
            
            return Ok(new IW8ExternalApplicationView(externalApp, true));
        }

        [HttpDelete("{applicationId}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> DeleteExternalApplicationAsync([FromRoute] int companyId, [FromRoute] Guid applicationId)
        {
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            if (!authResult.HasCompanyAccess(companyId) || !authResult.IsIW8Administrator)
                throw new InsufficientPermissionsException();

            IW8ExternalApplication externalApp = await _iw8Bundle.DbContext.IW8ExternalApplications.FirstOrDefaultAsync(app => app.IW8CompanyID == companyId && app.Id == applicationId);

            if (externalApp == null)
                throw new EntityNotFoundException();
            
            //Remove related keys
            var driverExternalKeys =
                _iw8Bundle.DbContext.IW8DriverExternalKeys.Where(app =>
                    app.ExternalApplicationID == applicationId);
                        
            // Keys and the application are both marked for removal before the single save, so they
            // are committed together.
            _iw8Bundle.DbContext.IW8DriverExternalKeys.RemoveRange(driverExternalKeys);
            _iw8Bundle.DbContext.IW8ExternalApplications.Remove(externalApp);

            await _iw8Bundle.DbContext.SaveChangesAsync();

            return NoContent();
        }
        
        [HttpPost("{applicationId}/Execute")]
        [ProducesResponseType(typeof(IW8ExternalApplicationExecuteResult), StatusCodes.Status200OK)]
        public async Task<IActionResult> ExecuteExternalApplicationAsync([FromRoute] int companyId, [FromRoute] Guid applicationId, [FromBody] IW8ExternalApplicationExecuteRequest executeRequest)
        {
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);
            // Executing needs only company access, not the administrator flag required by the
            // write actions.
            if (!authResult.HasCompanyAccess(companyId))
                throw new InsufficientPermissionsException();

            IW8ExternalApplication externalApp = await _iw8Bundle.DbContext.IW8ExternalApplications.FirstOrDefaultAsync(app => app.IW8CompanyID == companyId && app.Id == applicationId);

            if (externalApp == null)
                throw new EntityNotFoundException();

            // The entity runs its own execution with the request body, and its result is returned
            // unchanged with 200.
            var executeResult = await externalApp.ExecuteAsync(executeRequest);
            
            return Ok(executeResult);
        }
    }
}
