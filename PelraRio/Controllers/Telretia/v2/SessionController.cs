using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Extensions;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.ixdeRo;
using PelraRio.Security.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using Swashbuckle.AspNetCore.Annotations;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// ixdeRo group 2 - use this group to generate a new Authentication Token.
    /// </summary>
    [Route("api/telretia/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "Security")]
    [Produces("application/json")]
    public class SessionController : ControllerBase
    {
        private iW8Bundle _iW8Security;

        public SessionController(iW8Bundle iW8Security)
        {
            _iW8Security = iW8Security;
        }

        /// <summary>
        /// Creates and returns a new StarSTOP ixdeRo security session.<br />
        /// <b>Note:</b> Rate limiting is in place for this action.
        /// </summary>
        /// <response code="201">A new StarSTOP session has been created.</response>
        /// <response code="401">The provided credentials are incorrect.</response>
        [HttpPost]
        [ProducesResponseType(typeof(Security.Models.View.AuthResultView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> CreateSessionAsync([FromBody] Credentials credentials)
        {
            var authResult = await _iW8Security.AuthSvc.CreateNewSessionAsync(credentials, Request, requireAccountType: AccountType.CUSTOMER);
            return StatusCode(201, authResult.Sanitize());
        }

        /// <summary>
        /// Creates and returns a new StarSTOP ixdeRo security session.<br />
        /// <b>Note:</b> Rate limiting is in place for this action.
        /// </summary>
        /// <response code="201">A new StarSTOP session has been created.</response>
        /// <response code="401">The provided credentials are incorrect.</response>
        [HttpPost("Driver")]
        public async Task<IActionResult> CreateDriverSessionAsync([FromBody] Credentials credentials)
        {
            var authResult = await _iW8Security.AuthSvc.CreateNewSessionAsync(credentials, Request, requireAccountType: AccountType.DRIVER);
            return Created(string.Empty, authResult.Sanitize());
        }

        /// <summary>
        /// Creates and returns a new StarSTOP ixdeRo security session, shadowing the provided user.<br />
        /// <b>Note:</b> This action is restricted to ixdeRo employees only.
        /// </summary>
        /// <param name="userId">The ID of the user to shadow.</param>
        /// <response code="201">A new StarSTOP session has been created.</response>
        /// <response code="401">The provided credentials are incorrect.</response>
        [HttpPost("CreateAs/{userId}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ProducesResponseType(typeof(Security.Models.View.AuthResultView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public async Task<IActionResult> CreateAsUserAsync([FromRoute] int userId)
        {
            var authResult = _iW8Security.AuthSvc.Authorize(Request);
            if (!authResult.IsTelretiaEmployee)
                throw new InsufficientPermissionsException();

            var user = _iW8Security.DbContext.IW8Users
                .AsNoTracking()
                .FirstOrDefault(user => user.Id == userId);
            if (user == null)
                throw new EntityNotFoundException($"Unable to locate ixdeRo User by id {userId}");

            var password = user.Password;
            if (password.IsBase64())
            {
                var iW8Encrypter = new TelretiaEncrypter();
                password = iW8Encrypter.Decrypt(password);
            }

            var credentials = new Credentials
            {
                Username = user.Email!,
                Password = password,
            };
            var newAuthResult = await _iW8Security.AuthSvc.CreateNewSessionAsync(credentials, Request, sessionTypeOverride: authResult.SessionType);
            return Created(string.Empty, newAuthResult.Sanitize());
        }

        /// <summary>
        /// Verifies that the current ixdeRo session is valid.
        /// </summary>
        /// <response code="201">The session is valid.</response>
        /// <response code="401">The session is not valid, in other words, the provided token (bearer) is not valid.</response>
        [HttpGet("Verify")]
        [ProducesResponseType(typeof(Security.Models.View.AuthResultView), 201)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        public IActionResult VerifySession()
        {
            return Ok(_iW8Security.AuthSvc.Authorize(Request).Sanitize());
        }
    }
}
