using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;

namespace PelraRio.NotEntities.Scaleit
{
    /// <summary>
    /// The yard a request works on and the database context of that yard. The yard is the one the headers
    /// X-COMPANY-ID and X-LOCATION-REFNO name (as for an application login); the request must be authorized
    /// for it (a session, an API token, or the yard's licence).
    /// </summary>
    public class ApplicationSecurityContext
    {
        public WeighingSystemContext Context { get; }

        public ApplicationSecurityContext(HttpContext httpContext)
        {
            var iw8Ctx = httpContext.RequestServices.GetRequiredService<iW8SettingsSecurityContext>();
            int.TryParse(httpContext.Request.Headers["X-COMPANY-ID"], out int companyId);
            int.TryParse(httpContext.Request.Headers["X-LOCATION-REFNO"], out int locationRefNo);

            var location = iw8Ctx.IW8Locations.FirstOrDefault(l => l.CompanyId == companyId && l.RefNo == locationRefNo && l.RecordDeleted == false)
                ?? throw new LocationNotFoundException($"No yard {locationRefNo} in company {companyId}");

            new TelretiaAuthorization(iw8Ctx).Authorize(httpContext.Request, location.Id);

            Context = ContextBuilder.CreateW8Context(location);
        }
    }
}
