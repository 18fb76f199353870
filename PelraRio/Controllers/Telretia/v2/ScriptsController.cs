using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.JsonPatch;
using System.Security.Cryptography;
using System.Text;
using PelraRio.Common.Extensions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.Security.Authorization;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.APIModels.Request;


namespace PelraRio.Controllers.Telretia.v2
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/Telretia/V2/[controller]")] //  Define the route pattern
    public class ScriptsController : ControllerBase
    {

        private readonly iW8SettingsSecurityContext _ixdero;
        private readonly TelretiaAuthorization _authSvc;

        public ScriptsController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            // The authorization service shares this request's database context.
            _authSvc = new(ixdero);
        }

        //  Retrieves all IW8Scripts of target access from DB
        [HttpGet]
        public IActionResult GetAdvancedScript(
            [FromQuery] int? iW8CompanyId,
            [FromQuery] int? iW8LocationId,
            [FromQuery] int? iW8UserId)
        {
            var authResult = _authSvc.Authorize(Request);

			//	Get base company ids
			var iW8CompanyIds = authResult.AuthedAccount?.Locations?.Select(loc => loc.CompanyId)?.ToList() ?? new List<int>();

			//	Get base locations
			var iW8Locations = authResult.IW8Locations;

			//	Get base company id from session token if available
			if (authResult.ApplicationToken != null)
			{
				// The application token's company is added even when the account's locations do
				// not list it. AddIfMissing keeps the list free of duplicates.
				iW8CompanyIds.AddIfMissing(authResult.ApplicationToken.IW8CompanyId);
			}

			/* 
			 *	If company id is specified, all relevant access is restricted to that company only.
			 *	We will now perform the relevant validation to ensure that the active session has 
			 *	appropriate access to the requested company, and we will filter the IW8CompanyIds 
			 *	and iW8Locations lists to only contain entries which have that specific company id specified
			 */
			if (iW8CompanyId != null)
			{
				//	If the current session is not a Telretia employee account and does not have access to the requested company...
				if (!authResult.IsTelretiaEmployee && !iW8CompanyIds.Any(id => id == iW8CompanyId))
				{
					throw new InsufficientPermissionsException("Session does not have access to the requested CompanyId");
				}

				//	Filter the iW8CompanyIds list to only reflect the requested company
				iW8CompanyIds = iW8CompanyIds.Where(id => id == iW8CompanyId).ToList();
				//	Filter the iW8Locations list to only reflect the requested company
				iW8Locations = iW8Locations.Where(loc => loc.CompanyId == iW8CompanyId).ToList();
			}

			/* 
			 *	If iW8LocationId is specified, all relevant access is restricted to that location only.
			 *	We will now perform the relevant validation to ensure that the active session has 
			 *	appropriate access to the requested location, and we will restrict the iW8CompanyIds 
			 *	and iW8Locations lists to the requested location when no company id is specified
			 */
			if (iW8LocationId != null)
			{
				//	If the current session does not have access to the requested location id...
				if (!authResult.IsTelretiaEmployee && !iW8Locations.Any(loc => loc.Id == iW8LocationId))
				{
					// This is also thrown when the location exists but was filtered out above
					// because it belongs to a different requested company.
					throw new InsufficientPermissionsException("Session either does not have access to the requested LocationId or the Location does not belong to the requested CompanyId");
				}

				//	If no company id is specified...
				if (iW8CompanyId == null)
				{
					//	Thus we need to ensure that we set the proper company id in iW8CompanyIds, because we intercepted it using our logic
					var requestedLocation = iW8Locations.FirstOrDefault(loc => loc.Id == iW8LocationId) ?? _ixdero.Set<IW8Locations>().FirstOrDefault(loc => loc.Id == iW8LocationId);
					iW8CompanyIds = requestedLocation == null ? new List<int>() : new List<int> { requestedLocation.CompanyId };

					//	Swap to a list containing only the requested location
					iW8Locations = requestedLocation == null ? new List<IW8Locations>() : new List<IW8Locations> { requestedLocation };
				}
			}


			//	We will now grab all the ixdero locationids available to us and start building the filter based on those
			var locationIds = iW8Locations.Select(loc => loc.Id).ToList();

			// These are the users at the locations in scope. They bound which user-level scripts
			// are returned and which user id a caller may ask for.
			var iW8UserIds = _ixdero.IW8UserLocations
				.Where(userLoc => locationIds.Contains(userLoc.LocationId))
				.Select(userLoc => userLoc.UserId)
				.ToList();

			//	If the user id is specified, further limit the scope to that user if they have permission
			if (iW8UserId != null)
			{
				if (!authResult.IsTelretiaEmployee && !authResult.IsIW8Administrator && !iW8UserIds.Contains(iW8UserId.Value))
				{
					throw new InsufficientPermissionsException("Session either does not have access to the requested UserId or the requested user does not belong to the available locations");
				}

				// After the permission check, the user filter narrows to the requested user alone.
				// Administrators and employees may request a user outside the listed locations.
				iW8UserIds = new List<int> { iW8UserId.Value };
			}
			else if (!authResult.IsTelretiaEmployee && !authResult.IsIW8Administrator && authResult.AuthedAccount?.Account is IW8Users sessionUser)
			{
				//	Ordinary users only see their own user level scripts
				iW8UserIds = new List<int> { sessionUser.Id };
			}

			// Every key starts with "adv", so "adv-portal..." keys also match the plain prefix.
			// The second condition removes portal keys for non-portal sessions. Portal sessions
			// match only "adv-portal..." keys. A null company, location or user column matches any
			// scope, so default-level scripts appear in every result.
			string prefix = "adv" + (authResult.IsPortalAccount ? "-portal" : string.Empty);
			//	Get IW8Scripts
			var iW8Scripts = _ixdero.IW8Scripts
				.Where(script => script.ScriptKey.StartsWith(prefix) 
					&& (authResult.IsPortalAccount ? true : script.ScriptKey.StartsWith("adv-portal") == false)
					&& (script.iW8CompanyID == null || iW8CompanyIds.Contains(script.iW8CompanyID.Value))
					&& (script.iW8LocationID == null || locationIds.Contains(script.iW8LocationID.Value))
					&& (script.iW8UserID == null || iW8UserIds.Contains(script.iW8UserID.Value)))
				.ToList();

			//	Return the entire list
			var searchResults = new SearchResultsView<IW8Scripts>
			{
				MetaData = new ResultsMetaView
				{
					PageNumber = 1,
					PageSize = iW8Scripts.Count,
					TotalResults = iW8Scripts.Count,
					RecordsReturned = iW8Scripts.Count
				},
				Results = iW8Scripts.ToArray()
			};

			// Everything is returned as one page, so the page size equals the total count. With no
			// matches, all counts are 0.
			return Ok(searchResults);
		}

		//	Retrieves a specific IW8Script by id from DB
		[HttpGet("{scriptId}")]
		public IActionResult GetScript([FromRoute] int scriptId)
		{
			var authResult = _authSvc.Authorize(Request);

			//	Get the target script
			var iw8Script = _ixdero.IW8Scripts.SingleOrDefault(opt => opt.Id == scriptId);

			//	If no such requested script was found...
			if (iw8Script == null)
			{
				throw new EntityNotFoundException();
			}

			//	If the session does not have permissions to access the target script...
			if (!HasScriptAccess(authResult, iw8Script))
			{
				throw new InsufficientPermissionsException();
			}

			//	Otherwise, return the script
			return Ok(iw8Script);
		}

		//	Update an IW8Script in the database
		[HttpPut("{scriptId}")]
		public async Task<IActionResult> PutAdvScript([FromRoute] int scriptId, [FromBody] ModifyScriptRequest newScript)
		{
			var authResult = _authSvc.Authorize(Request);

			//	Get the target script
			var iw8Script = await _ixdero.IW8Scripts.SingleOrDefaultAsync(script => script.Id == scriptId);

			//	If no such requested script was found...
			if (iw8Script == null)
			{
				throw new EntityNotFoundException();
			}

			//	If the session does not have permissions to access the target script...
			if (!HasScriptAccess(authResult, iw8Script))
			{
				throw new InsufficientPermissionsException();
			}

			//	If the session does not have permissions to modify default level scripts...
			if (!authResult.IsIW8Administrator && !authResult.IsTelretiaEmployee && iw8Script.iW8UserID == null)
			{
				throw new InsufficientPermissionsException("User does not have sufficient permissions to modify default level scripts");
			}

			//	Apply the requested changes
			iw8Script.RecordEdited = DateTime.UtcNow;

			// ScriptKey is left as it is while the ownership ids change.
			iw8Script.Script = newScript.Script;
			iw8Script.iW8CompanyID = newScript.IW8CompanyId;
			iw8Script.iW8LocationID = newScript.IW8LocationId;
			iw8Script.iW8UserID = newScript.IW8UserId;

			// Ownership is checked again after the new ids are applied. This stops a session from
			// moving a script it may reach into a company, location or user it may not reach.
			if (!HasScriptAccess(authResult, iw8Script))
			{
				throw new InsufficientPermissionsException("User does not have sufficient permissions to make the requested ownership changes of the target entity");
			}

			// Non-administrators may not turn a user-level script into a default-level one by
			// clearing its user id. Both checks run before SaveChangesAsync, so a rejected change
			// is never stored.
			if (!authResult.IsIW8Administrator && !authResult.IsTelretiaEmployee)
			{
				if (iw8Script.iW8UserID == null)
				{
					throw new InsufficientPermissionsException("User does not have sufficient permissions to make default level scripts");
				}
			}

			await _ixdero.SaveChangesAsync();

			return Ok(iw8Script);
		}

		//	Create an IW8Script in the database
		[HttpPost]
		public async Task<IActionResult> PostAdvScript([FromBody] ModifyScriptRequest newScript)
		{
			// The location id is passed to authorization here, unlike the other actions.
			var authResult = _authSvc.Authorize(Request, newScript.IW8LocationId);

			// Example keys: company 12, location 34, user 56 gives "adv-12-34-56", or
			// "adv-portal-12-34-56" for a portal session. Company 12 with user 56 and no location
			// gives "adv-12-56", so the key alone does not tell which id is which.
			StringBuilder scriptKeyBuilder = new($"adv{(authResult.IsPortalAccount ? "-portal" : string.Empty)}");

			// Only Telretia employees may create scripts with no company. These get the "-default"
			// key segment, and location and user ids are not appended to it.
			if (newScript.IW8CompanyId == null)
			{
				if (authResult.IsTelretiaEmployee)
				{
					scriptKeyBuilder.Append("-default");
				}
				else
				{
					throw new InsufficientPermissionsException("Session does not have permissions to create scripts outside of permissible company ids");
				}
			}
			else
			{
				// Segments are appended in the order company, location, user. This order fixes the
				// key layout.
				scriptKeyBuilder.Append($"-{newScript.IW8CompanyId.Value}");
				if (newScript.IW8LocationId != null)
				{
					scriptKeyBuilder.Append($"-{newScript.IW8LocationId}");
				}

				if (newScript.IW8UserId != null)
				{
					scriptKeyBuilder.Append($"-{newScript.IW8UserId}");
				}
			}

			//	Create a new script.
			var newIw8Script = new IW8Scripts
			{
				RecordCreated = DateTime.UtcNow,
				RecordEdited = newScript.RecordEdited ?? DateTime.UtcNow,
				RecordDeleted = false,
				iW8CompanyID = newScript.IW8CompanyId,
				iW8LocationID = newScript.IW8LocationId,
				iW8UserID = newScript.IW8UserId,
				Script = newScript.Script,
				ScriptKey = scriptKeyBuilder.ToString()
			};

			//	If the session does not have permissions to access the target script...
			if (!HasScriptAccess(authResult, newIw8Script))
			{
				throw new InsufficientPermissionsException("User does not have sufficient permissions due to the requested ownership of the target entity");
			}

			// Non-administrators may create only user-level scripts. A script with a company or
			// location but no user id is rejected.
			if (!authResult.IsIW8Administrator && !authResult.IsTelretiaEmployee)
			{
				if (newIw8Script.iW8UserID == null)
				{
					throw new InsufficientPermissionsException("User does not have sufficient permissions to make default level scripts");
				}
			}

			_ixdero.IW8Scripts.Add(newIw8Script);

			await _ixdero.SaveChangesAsync();

			// The location header is an empty string, and the body carries the saved script with
			// its new id.
			return base.Created(string.Empty, newIw8Script);
		}

		//	Deletes an IW8Script
		[HttpDelete("{scriptId}")]
		public async Task<IActionResult> DeleteAdvScript([FromRoute] int scriptId)
		{
			var authResult = _authSvc.Authorize(Request);

			//	Get the target script
			var iw8Script = await _ixdero.IW8Scripts.SingleOrDefaultAsync(script => script.Id == scriptId);

			//	If no such requested script was found...
			if (iw8Script == null)
			{
				throw new EntityNotFoundException();
			}

			//	If the session does not have permissions to access the target script...
			if (!HasScriptAccess(authResult, iw8Script))
			{
				throw new InsufficientPermissionsException();
			}

			// The session user id is used below to limit non-administrators to deleting their own
			// user-level scripts.
			int sessionIw8UserId = (authResult.AuthedAccount.AccountType == AccountType.IW8User ? (authResult.AuthedAccount.Account as IW8Users).Id : (authResult.AuthedAccount.Account as IW8Drivers).Id);

			// Administrators and Telretia employees may delete any script that HasScriptAccess
			// allows. Everyone else may delete only a script whose user id is their own, never a
			// default-level one.
			if (!authResult.IsIW8Administrator && !authResult.IsTelretiaEmployee)
			{
				//	If the session does not have permissions to make default level scripts or if the target script belongs to another user...
				if (iw8Script.iW8UserID == null || iw8Script.iW8UserID != sessionIw8UserId)
				{
					throw new InsufficientPermissionsException();
				}
			}

			_ixdero.IW8Scripts.Remove(iw8Script);

			await _ixdero.SaveChangesAsync();

			return NoContent();
		}

		/// <summary>
		/// This returns true when the session may reach the script's scope. Each null scope column
		/// counts as "any" and is not checked. Telretia employees pass without further checks.
		/// </summary>
		private bool HasScriptAccess(AuthResult authResult, IW8Scripts iw8Script)
		{
			if (authResult.IsTelretiaEmployee)
			{
				return true;
			}

			//	If this is a company level script and we don't have access to that company id...
			if (iw8Script.iW8CompanyID != null && !authResult.HasCompanyAccess(iw8Script.iW8CompanyID.Value))
			{
				return false;
			}

			//	If this is a location level script and we don't have access to that location id...
			if (iw8Script.iW8LocationID != null && !authResult.HasLocationAccess(iw8Script.iW8LocationID.Value))
			{
				return false;
			}

			// The session user id comes from either a user account or a driver account, depending
			// on AccountType.
			int sessionIW8UserId = (authResult.AuthedAccount.AccountType == AccountType.IW8User ? (authResult.AuthedAccount.Account as IW8Users).Id : (authResult.AuthedAccount.Account as IW8Drivers).Id);


			//	If this is a user level script and this is `not` our user and we are not an administrator...
			if (!authResult.IsIW8Administrator && iw8Script.iW8UserID != null && iw8Script.iW8UserID != sessionIW8UserId)
			{
				return false;
			}

			return true;
		}
	}
}
