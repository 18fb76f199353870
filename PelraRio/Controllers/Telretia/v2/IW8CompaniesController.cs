/*
 * Lists, reads and updates company records over a JSON API, narrowing what each caller sees by the
 * account that the authorization service resolves from the request. Every action calls Authorize
 * first and then branches on the IsTelretiaEmployee and IsIW8Administrator flags. Employees reach
 * every company. Administrators reach companies linked to their user through IW8UserCompanies.
 * Other accounts reach the companies of their session locations. Reads and the update share the
 * one injected context, and the update saves through it.
 */
using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Net;
using PelraRio.APIModels.Request;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/telretia/v2/[controller]")]
    [Produces("application/json")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "Security")]
    public class IW8CompaniesController : Controller
    {
        /// <summary>
        /// Database context used by every action; the same instance is handed to the authorization
        /// service, so both query one context.
        /// </summary>
        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        public IW8CompaniesController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            // Built per controller instance from the injected context, with null as the second
            // constructor argument.
            _authSvc = new TelretiaAuthorization(ixdero, null);
        }


        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<IW8CompanyView>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        public IActionResult GetCompanies([FromQuery] string search, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
        {
            var authorizedAccount = this._authSvc.Authorize(base.Request);
            SearchResultsView<IW8CompanyView> retVal = null;

            // The employee flag is tested first, so an account that is both employee and
            // administrator gets the unrestricted list.
            if (authorizedAccount.IsTelretiaEmployee)
            {
                // Company rows are dropped only when RecordDeleted is true, while the
                // administrator branch requires its link rows to have RecordDeleted == false.
                var companyQuery = this._ixdero.IW8Companies.Where(company => company.RecordDeleted != true);

                if (!string.IsNullOrEmpty(search))
                {
                    // Upper-casing both sides makes the name match case-insensitive; the Id is
                    // matched as text, so "12" matches ids 12, 120 and 312.
                    search = search.ToUpper();
                    companyQuery = companyQuery.Where(company => company.Name.ToUpper().Contains(search) || company.Id.ToString().Contains(search));
                }

                // Count runs on the filtered query before paging, so TotalResults is all matches;
                // page 3 with pageSize 25 skips 50 rows and takes up to 25.
                retVal = new SearchResultsView<IW8CompanyView>
                {
                    MetaData = new ResultsMetaView { PageNumber = page, PageSize = pageSize, TotalResults = companyQuery.Count() },
                    Results = companyQuery.Skip((page - 1) * pageSize).Take(pageSize).Select(company => new IW8CompanyView(company)).ToArray()
                };

                // This is the size of the returned page, not pageSize; with 60 matches, page 3 of
                // size 25 returns 10.
                retVal.MetaData.RecordsReturned = retVal.Results.Length;
            }
            else if (authorizedAccount.IsIW8Administrator)
            {
                // The session user's id is matched against the UserId column of the link rows.
                var sessionUserId = (authorizedAccount.AuthedAccount.Account as IW8Users).Id;
                // Include loads each link's Company so the later Select can return it, and lets
                // the filter test the company's deleted flag.
                var userCompsQuery = this._ixdero.IW8UserCompanies.Include(userCompany => userCompany.Company).Where(userCompany => userCompany.UserId == sessionUserId && userCompany.RecordDeleted == false && userCompany.Company.RecordDeleted != true);

                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToUpper();
                    userCompsQuery = userCompsQuery.Where(userCompany => userCompany.Company.Name.ToUpper().Contains(search) || userCompany.CompanyId.ToString().Contains(search));
                }

                // The matching companies are loaded in full here, and Distinct, the count and the
                // paging below all run in memory on this list.
                var companies = userCompsQuery.Select(userCompany => userCompany.Company).AsNoTracking().ToList();
                companies = companies.Distinct().ToList();

                retVal = new SearchResultsView<IW8CompanyView>()
                {
                    MetaData = new ResultsMetaView { PageNumber = page,  PageSize = pageSize, TotalResults = companies.Count() },

                    Results = companies.Skip((page - 1) * pageSize).Take(pageSize).Select(company => 
                    {
                        return new IW8CompanyView(company);
                    }).ToArray()
                };

                retVal.MetaData.RecordsReturned = retVal.Results.Length;
            }
            else
            {
                // Company ids come from the account's session locations; repeated ids do no harm
                // because they are only used in a Contains test.
                var sessionCompanyIds = authorizedAccount.AuthedAccount.Locations.Select(location => location.CompanyId).ToList();
                var companyQuery = this._ixdero.IW8Companies.Where(company => sessionCompanyIds.Contains(company.Id));

                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToUpper();
                    companyQuery = companyQuery.Where(company => company.Name.ToUpper().Contains(search) || company.Id.ToString().Contains(search));
                }

                retVal = new SearchResultsView<IW8CompanyView>
                {
                    MetaData = new ResultsMetaView { PageNumber = page, PageSize = pageSize, TotalResults = companyQuery.Count() },
                    Results = companyQuery.Skip((page - 1) * pageSize).Take(pageSize).Select(company => new IW8CompanyView(company)).ToArray()
                };

                retVal.MetaData.RecordsReturned = retVal.Results.Length;
            }

            // Each of the three branches assigns retVal, so a result object is always returned.
            return base.Ok(retVal);
        }


        /// <summary>
        /// Returns one company with its locations, after checking that the caller may see it.
        /// </summary>
        [HttpGet("{companyId}")]
        [ProducesResponseType(typeof(IW8CompanyView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.NotFound)]
        public IActionResult GetCompanyById([FromRoute] int companyId)
        {
            var authorizedAccount = this._authSvc.Authorize(base.Request);
            // Loaded without tracking, so trimming Locations below only shapes the response.
            var retVal = this._ixdero.IW8Companies.Include(company => company.Locations).AsNoTracking().FirstOrDefault(company => company.Id == companyId);

            // Existence is checked before access, so an unknown id gives not-found to every
            // caller.
            if (retVal == null)
            {
                throw new EntityNotFoundException($"Unable to locate ixdeRo Company with ID {companyId}");
            }

            // A non-employee administrator needs an active link row for this company; employees
            // skip both checks and see every location.
            if (!authorizedAccount.IsTelretiaEmployee && authorizedAccount.IsIW8Administrator)
            {
                var sessionUserId = (authorizedAccount.AuthedAccount.Account as IW8Users).Id;

                if (!this._ixdero.IW8UserCompanies.Any(userComp => userComp.UserId == sessionUserId && userComp.CompanyId == companyId && userComp.RecordDeleted == false))
                {
                    throw new InsufficientPermissionsException("Session does not have access to the requested entity");
                }
            }
            else if (!authorizedAccount.IsTelretiaEmployee)
            {
                // Other accounts need at least one session location belonging to this company.
                if (!authorizedAccount.AuthedAccount.Locations.Any(loc => loc.CompanyId == companyId))
                {
                    throw new InsufficientPermissionsException("Session does not have access to the requested entity");
                }

                var sessionYardIds = authorizedAccount.AuthedAccount.Locations.Select(loc => loc.Id).ToList();
                // The response keeps only the caller's own locations; if the company has locations
                // 1, 2 and 3 and the session holds 2, only 2 is listed.
                retVal.Locations = retVal.Locations.Where(location => sessionYardIds.Contains(location.Id)).ToList();
            }

            return base.Ok(new IW8CompanyView(retVal));
        }

        /// <summary>
        /// Updates a company's name, logo and API access for employees and linked administrators.
        /// </summary>
        [HttpPut("{companyId}")]
        [ProducesResponseType(typeof(IW8CompanyView), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), (int)HttpStatusCode.BadRequest)]
        public IActionResult UpdateCompanyById([FromRoute] int companyId, [FromBody] ModifyIW8CompanyRequest companyRequest)
        {
            var authorizedAccount = this._authSvc.Authorize(base.Request);
            // Loaded with tracking, so the assignments below are written by SaveChanges.
            var retVal = this._ixdero.IW8Companies.FirstOrDefault(company => company.Id == companyId);

            if (retVal == null)
            {
                throw new EntityNotFoundException($"Unable to locate ixdeRo Company with ID {companyId}");
            }

            if (!authorizedAccount.IsTelretiaEmployee && authorizedAccount.IsIW8Administrator)
            {
                var sessionUserId = (authorizedAccount.AuthedAccount.Account as IW8Users).Id;

                if (!this._ixdero.IW8UserCompanies.Any(userComp => userComp.UserId == sessionUserId && userComp.CompanyId == companyId && userComp.RecordDeleted == false))
                {
                    throw new InsufficientPermissionsException("Session does not have access to the requested entity");
                }
            }
            else if (!authorizedAccount.IsTelretiaEmployee && !authorizedAccount.IsIW8Administrator)
            {
                // Accounts that are neither employees nor administrators cannot update, even for
                // their own company.
                throw new InsufficientPermissionsException("Session does not have permissions to complete this request");
            }

            // Name and LogoImage are copied unconditionally, so a request without them overwrites
            // the stored values; APIAccess changes only when supplied.
            retVal.Name = companyRequest.Name;
            retVal.LogoImage = companyRequest.LogoImage;

            if (companyRequest.APIAccess != null)
            {
                retVal.APIAccess = companyRequest.APIAccess.Value;
            }

            // Persists the tracked changes; the response is built from the same updated entity.
            this._ixdero.SaveChanges();
            return base.Ok(new IW8CompanyView(retVal));
        }
    }
}
