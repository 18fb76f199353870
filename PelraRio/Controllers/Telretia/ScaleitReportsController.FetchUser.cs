/*
 * Builds the calling user for the reports controller by turning the JSON in the principal's
 * UserData claim into a TokenUser, and raises an authentication error when the claims or that
 * claim are absent.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Forms.Scaleit;
using PelraRio.Security.EntityUser;
using PelraRio.Security.SessionTracking;

namespace PelraRio.Controllers.Telretia;

/// <summary>
///     Generating reports.
/// </summary>
public partial class ScaleitReportsController : Controller
{
    private TokenUser FetchUser()
    {
        if (User.Claims == null)
            throw new AuthenticationErrorException("Session tracking isn't configured.");

        var userSessionId = HttpContext.GetRequiredValue<int>("userSessionTrackingId");

        // If several UserData claims exist, only the first is used.
        var userClaim = User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.UserData);
        if (userClaim is null) throw new AuthenticationErrorException("User data not found in token");

        // A claim value of the JSON literal null yields a null TokenUser.
        return JsonConvert.DeserializeObject<TokenUser>(userClaim.Value);
    }
}
