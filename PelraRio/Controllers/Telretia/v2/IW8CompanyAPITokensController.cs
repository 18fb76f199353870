using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.Security.Models.View;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// API controller responsible for managing API Tokens for ixdeRo
    /// </summary>
    [ApiController]
    [Route("api/telretia/v2/IW8Companies/{companyId}/APITokens")]
    [Produces("application/json")]
    [ApiExplorerSettings(GroupName = "Security")]
    public class IW8CompanyAPITokensController : ControllerBase
    {
        private readonly iW8Bundle _ixdero;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ixdero"></param>
        public IW8CompanyAPITokensController(iW8Bundle ixdero)
        {
            _ixdero = ixdero;
        }

        /// <summary>
        /// Searches for API Tokens
        /// </summary>
        /// <param name="companyId"> Company Id </param>
        /// <param name="locationId"> Location Id </param>
        /// <param name="name"> Token name or partial token name</param>
        /// <param name="showExpired"> Used to show expired tokens</param>
        /// <param name="page"> Results page </param>
        /// <param name="pageSize"> Row returned per response </param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<APITokenView>), (int)HttpStatusCode.OK)]
        [ProducesErrorResponseType(typeof(ErrorHandling.Models.ErrorResultView))]
        public async Task<IActionResult> GetAPITokens
        (
            [FromRoute] int companyId,
            [FromQuery] int? locationId = null,
            [FromQuery] string name = null,
            [FromQuery] bool showExpired = false,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25
        )
        {
            // Authenticate and get the list of accounts allowed
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);
            // Only users with access to the company can access its API tokens
            if (!auth.HasCompanyAccess(companyId))
            {
                // Every action checks company access before touching the database.
                throw new InsufficientPermissionsException($"Session does not have access to company {companyId}");
            }

            // Every filter below is added to this IQueryable, so the count and the page come from
            // one server-side query. The company filter comes first, which means no later filter
            // can reach tokens of another company.
            IQueryable<SQL.Databases.iW8SettingsSecurity.IW8APIToken> tokensQuery = _ixdero.DbContext.IW8APITokens
                .Include(token => token.Company)
                .Include(token => token.Locations)
                .ThenInclude(tokenLocation => tokenLocation.Location)
                .Where(token => token.IW8CompanyID == companyId)
                .OrderBy(token => token.RecordCreated);

            // Add optional query parameters if needed
            if (locationId != null)
            {
                // Only tokens linked to the given location are returned. A token with no locations
                // never matches once a locationId is passed.
                tokensQuery = tokensQuery.Where(token => token.Locations.Any(loc => loc.IW8LocationID == locationId.Value));
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                name = name.ToUpper();
                // The name filter is upper-cased while the stored name is not. Whether a match
                // ignores case depends on how the column compares text; under a case-sensitive
                // comparison, only upper-case names would match.
                tokensQuery = tokensQuery.Where(token => token.Name.Contains(name));
            }
            // Tokens with no expiry count as active. Expiry is compared with UtcNow, so stored
            // expiry values are assumed to be in UTC.
            if (!showExpired)
            {
                // Get only active tokens
                tokensQuery = tokensQuery.Where(token => token.Expires.HasValue == false || (token.Expires.HasValue && token.Expires > DateTime.UtcNow));
            }

            // Calculate pagination metadata
            var results = new SearchResultsView<APITokenView>
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = tokensQuery.Count()
                }
            };

            // Get paginated results and map to view
            var tokens = tokensQuery
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(token => new APITokenView(token))
                .ToArray();

            results.Results = tokens;
            // RecordsReturned can be less than PageSize on the last page, and it is 0 when the
            // page is past the end. TotalResults is counted before paging, so with 53 matches and
            // pageSize 25, page 3 returns 3 records.
            results.MetaData.RecordsReturned = results.Results.Length;

            return Ok(results);
        }

        /// <summary>
        /// Gets an API token
        /// </summary>
        /// <param name="companyId"> Company Id </param>
        /// <param name="token"> Token </param>
        [HttpGet("{token}")]
        public async Task<IActionResult> GetToken
        (
            [FromRoute] int companyId,
            [FromRoute] Guid token
        )
        {
            // Authenticate and get the list of accounts allowed
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);
            // Check for the IXDERO admin status for the auth account
            if (auth.IsIW8Administrator == false || auth.AuthedAccount.AccountType != SQL.Databases.iW8SettingsSecurity.AccountType.PROVIDER)
            {
                // Reading a single token needs more than the list endpoint does. The session must
                // be an ixdeRo administrator on a PROVIDER account, and it must also have access to
                // the company.
                throw new InsufficientPermissionsException("Request must be completed using a user session with ixdeRo Administrative privileges");
            }
            // Only users with access to the company can access its API tokens
            if (!auth.HasCompanyAccess(companyId))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company {companyId}");
            }

            // The lookup filters by company as well as token. A token that belongs to another
            // company gives the same not-found result as one that does not exist.
            var dbToken = _ixdero.DbContext.IW8APITokens
                .Include(token => token.Company)
                .Include(token => token.Locations)
                .ThenInclude(tokenLocation => tokenLocation.Location)
                .AsNoTracking()
                .FirstOrDefault(t => t.Token == token && t.IW8CompanyID == companyId);

            if (dbToken == null)
            {
                throw new EntityNotFoundException();
            }

            return Ok(new APITokenView(dbToken));
        }

        /// <summary>
        /// Creates a new API token
        /// </summary>
        /// <param name="companyId"> Company Id </param>
        /// <param name="tokenRequest"> Request object for token creation </param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> CreateAPIToken
        (
            [FromRoute] int companyId,
            [FromBody] CreateAPITokenRequest tokenRequest
        )
        {
            // Authenticate and get the list of accounts allowed
            var auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);
            // Only users with access to the company can access its API tokens
            if (!auth.HasCompanyAccess(companyId))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company {companyId}");
            }

            var newToken = await _ixdero.AuthSvc.CreateAPITokenAsync(companyId, tokenRequest, auth);
            // The token is read again so that the response has its company and locations loaded.
            // The lookup is by token value alone, without the company filter.
            newToken = _ixdero.DbContext.IW8APITokens
                .Include(token => token.Company)
                .Include(token => token.Locations)
                .ThenInclude(tokenLocation => tokenLocation.Location)
                .AsNoTracking()
                .FirstOrDefault(token => token.Token == newToken.Token);

            // Created is given an empty location, so the response carries no URI for the new
            // resource; the body is the only place the token value is returned.
            return Created(string.Empty, new APITokenView(newToken));
        }

        /// <summary>
        /// Deletes an API token
        /// </summary>
        /// <param name="companyId">Company Identifier</param>
        /// <param name="token">API Token</param>
        [HttpDelete("{token}")]
        public async Task<IActionResult> DeleteAPIToken
        (
            [FromRoute] int companyId,
            [FromRoute] Guid token
        )
        {
            // Authenticate and get the list of accounts allowed
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);
            // Only users with access to the company can access its API tokens
            if (!auth.HasCompanyAccess(companyId))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company {companyId}");
            }

            // The token must belong to this company before the delete is handed to the auth
            // service. A token from another company gives not found, so this endpoint cannot
            // delete it.
            if (!_ixdero.DbContext.IW8APITokens.Any(t => t.IW8CompanyID == companyId && t.Token == token))
            {
                throw new EntityNotFoundException();
            }

            await _ixdero.AuthSvc.DeleteAPITokenAsync(token, auth);
            return NoContent();
        }

        /// <summary>
        /// Updates the expiration date of an API token
        /// </summary>
        /// <param name="companyId"> Company Id </param>
        /// <param name="token"> Token </param>
        /// <param name="expireRequest"> Request object for updating token expiration </param>
        /// <returns></returns>
        [HttpPut("{token}/Expire")]
        public async Task<IActionResult> UpdateTokenExpire
        (
            [FromRoute] int companyId,
            [FromRoute] Guid token,
            [FromBody] UpdateAPITokenExpireRequest expireRequest
        )
        {
            // Authenticate and get the list of accounts allowed
            AuthResult auth = await _ixdero.AuthSvc.AuthorizeAsync(Request);
            // Only users with access to the company can access its API tokens
            if (!auth.HasCompanyAccess(companyId))
            {
                throw new InsufficientPermissionsException($"Session does not have access to company {companyId}");
            }

            // As with delete, the token must belong to the route's company before its expiry is
            // changed.
            if (!_ixdero.DbContext.IW8APITokens.Any(t => t.IW8CompanyID == companyId && t.Token == token))
            {
                throw new EntityNotFoundException();
            }

            await _ixdero.AuthSvc.UpdateAPITokenExpireAsync(token, expireRequest, auth);

            return NoContent();
        }
    }
}
