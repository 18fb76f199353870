/*
 * Records one page-view analytics row for the caller. The UTC hour offset is read from the
 * request, then the session is looked up: a missing or System session gets 409 Conflict. If the
 * lookup throws, the exception is dropped and the row is saved with no user id. The timestamp is
 * the current instant shown at the caller's offset. The row is added to the injected settings
 * context and saved, and the action returns 204.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Request;
using PelraRio.Classes.Security.Session;
using PelraRio.Common.Helpers;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers.Telretia
{
	[Route("/api/telretia/[controller]")]
	[ApiController]
	[Produces("application/json")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public class IW8AnalyticsController : ControllerBase
	{
		private readonly iW8SettingsSecurityContext _ixdero;

		public IW8AnalyticsController(iW8SettingsSecurityContext ixdero)
		{
			this._ixdero = ixdero;
		}

		[HttpPost("Log")]
		public async Task<IActionResult> OnLogActivityAsync(
			[FromBody] CreateAnalyticsLogRequest logRequest)
		{
			int? utcOffset = LocaleHelper.GetUTCOffset(Request);

			// attempt to get IW8UserId from the session
			TelretiaAuthorization authService = new TelretiaAuthorization(_ixdero, null);
			SessionDetails sessionDetails = null;
			try
			{
				sessionDetails = authService.GetSessionDetails(Request);

				if (sessionDetails == null || sessionDetails.SessionType == SessionType.System)
				{
					return Conflict();
				}
			}
			catch { }

			// The offset is in whole hours and null means UTC, so with offset 2 the instant 10:00Z
			// is stored as 12:00+02:00, the same moment in time.
			DateTimeOffset activityDateTime = DateTimeOffset.UtcNow.ToOffset(new TimeSpan(utcOffset ?? 0, 0, 0));

			var log = new IW8PageAnalytics
			{
				RecordCreated = activityDateTime,
				IW8UserId = sessionDetails?.AccountId,
				IW8LocationId = logRequest.IW8LocationId,
				PageURI = logRequest.PageURI,
				PagePath = logRequest.PagePath,
				PageFriendlyName = logRequest.PageFriendlyName,
			};

			await _ixdero.IW8PageAnalytics.AddAsync(log);

			// AddAsync only starts tracking the row; nothing is written until SaveChangesAsync.
			await _ixdero.SaveChangesAsync();

			return NoContent();
		}
	}
}
