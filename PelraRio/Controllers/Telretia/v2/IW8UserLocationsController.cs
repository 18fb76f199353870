using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.ErrorHandling.Models;
using System.Net;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.Models;
using PelraRio.Common.BOExtensions.IW8SecuritySettings;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.Security.Models.View;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.Security;

namespace PelraRio.Controllers.Telretia.v2
{
	/// <summary>
	/// Allow administrators to manage user locations
	/// </summary>
	[Route("api/Telretia/v2/IW8Users/{userId:int}/Locations")]
	[ApiExplorerSettings(GroupName = "Security", IgnoreApi = true)]
	[Produces("application/json")]
	[ApiController]
	public class IW8UserLocationsController : ControllerBase
	{
		private readonly iW8SettingsSecurityContext _iw8Ctx;

		/// <summary>
		/// Authorization service
		/// </summary>
		private readonly TelretiaAuthorization _authSvc;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ixdero">Security settings database context</param>
		public IW8UserLocationsController(iW8SettingsSecurityContext ixdero)
		{
			_iw8Ctx = ixdero;
			_authSvc = new TelretiaAuthorization(ixdero, null);
		}

		/// <summary>
		/// Get a list of locations available to a user.
		/// API user must be an Administrator.
		/// </summary>
		/// <param name="userId">IXDERO User To get locations from</param>
		/// <param name="companyId">Filter locations to a specific company</param>
		/// <param name="page">pagination, page number</param>
		/// <param name="pageSize">pagination, records per page </param>
		[HttpGet]
		[ProducesResponseType(typeof(SearchResultsView<LocationView>), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		public IActionResult GetUserLocations([FromRoute] int userId, [FromQuery] int? companyId, [FromQuery] int page = 1, [FromQuery] int pageSize = 25)
		{
			var authRslt = _authSvc.Authorize(Request);

			if (!authRslt.IsIW8Administrator && !authRslt.IsTelretiaEmployee)
				throw new InsufficientPermissionsException("Authenticated session must have an IXDERO Administrative permissions to complete this request");

			//Query database
			var usr = _iw8Ctx.IW8Users
					.AsNoTracking()
					.Include(user => user.Locations)
					.ThenInclude(userLocation => userLocation.Location)
					.FirstOrDefault(user => user.Id == userId);

			//Validation
			if (usr == null)
				return NotFound(new ErrorResultView("Entity Not Found", $"UserId {userId} does not exist"));

			//Check Telretia Employee
			if (!authRslt.IsTelretiaEmployee)
			{
				//Is user tring to view blocked locations?
				var lstSessionComp = authRslt.AuthedAccount.Locations
										.Select(opt => opt.CompanyId)
										.ToList();

				if (!usr.Locations.Any(userLocation => lstSessionComp.Contains(userLocation.Location.CompanyId)))
					throw new InsufficientPermissionsException("Session does not have access to this entity");
			}

			var res = usr.Locations.Select(userLocations => userLocations.Location).AsQueryable();

			//Apply company filter
			if (companyId.HasValue)
				res = res.Where(opt => opt.CompanyId == companyId.Value);

			//Apply security filter
			res = res.Filter(authRslt).AsQueryable();

			var results = new SearchResultsView<LocationView>
			{
				MetaData = new ResultsMetaView
				{
					PageNumber = page,
					PageSize = pageSize,
					TotalResults = res.Count()
				},
				Results = res
				.Skip((page - 1) * pageSize)
				.Take(pageSize)
				.Select(loc => new LocationView(loc))
				.ToArray()
			};
			results.MetaData.RecordsReturned = results.Results.Length;

			return Ok(results);
		}

		/// <summary>
		/// Get a specific user location.
		/// API user must be an Administrator.
		/// </summary>
		/// <param name="userId">IXDERO User To get locations from</param>
		/// <param name="locationId">Location to retrieve</param>
		[HttpGet("{locationId}")]
		[ProducesResponseType(typeof(IW8UserView[]), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		public IActionResult GetUserLocation([FromRoute] int userId, [FromRoute] int locationId)
		{
			var authRslt = _authSvc.Authorize(Request, locationId, typeof(IW8UserLocations), Security.AuthTablePermissions.List);

			//Query database
			var usr = _iw8Ctx.IW8Users
					.AsNoTracking()
					.Include(user => user.Locations)
					.ThenInclude(userLocation => userLocation.Location)
					.FirstOrDefault(user => user.Id == userId);

			//Validation
			if (usr == null)
				return NotFound(new ErrorResultView("Entity Not Found", $"UserId {userId} does not exist"));

			//Check Telretia Employee
			if (!authRslt.IsTelretiaEmployee)
			{
				//Is user tring to view blocked locations?
				var lstSessionComp = authRslt.AuthedAccount.Locations
										.Select(opt => opt.CompanyId)
										.ToList();

				if (!usr.Locations.Any(userLocation => lstSessionComp.Contains(userLocation.Location.CompanyId)))
					throw new InsufficientPermissionsException("Session does not have access to this entity");
			}

			//Apply filter
			var loc = usr.Locations.FirstOrDefault(userLocation => userLocation.LocationId == locationId)?.Location;

			if (loc == null)
				return NotFound(new ErrorResultView("Entity Not Found", $"UserId {userId} does not have access to locationId {locationId}"));

			//Return Results
			return Ok(new LocationView(loc));
		}

		/// <summary>
		/// Associate a user with a location
		/// </summary>
		/// <param name="userId">IXDERO User to add the location to</param>
		/// <param name="locationId">Location to add</param>
		[HttpPost("{locationId}")]
		[ProducesResponseType(typeof(IW8UserView[]), 204)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		public IActionResult AddUserLocation([FromRoute] int userId, [FromRoute] int locationId)
		{
			var authRslt = _authSvc.Authorize(Request);

			if (!authRslt.IsIW8Administrator && !authRslt.IsTelretiaEmployee)
				return StatusCode(403, authRslt.SanitizeWithError(HttpStatusCode.Forbidden, "Authenticated session must have an IXDERO Administrative permissions to complete this request"));

			if (!authRslt.IsTelretiaEmployee)
			{//Non-PelraRio keys are restricted to their own company only.
				var lstSessionComp = authRslt.AuthedAccount.Locations
										.Select(location => location.CompanyId)
										.ToList();
				var reqLoc = _iw8Ctx.IW8Locations.Find(locationId);
				if (reqLoc != null && !lstSessionComp.Contains(reqLoc.CompanyId))
					return StatusCode(403, authRslt.SanitizeWithError(HttpStatusCode.Forbidden, "Session does not have access to the requested location"));
			}

			//Query Database
			var usr = _iw8Ctx.IW8Users
					.Include(user => user.Locations)
					.ThenInclude(usrLoc => usrLoc.Location)
					.Include(user => user.Companies)
					.FirstOrDefault(usr => usr.Id == userId);

			//Validate User
			if (usr == null)
				throw new EntityNotFoundException($"User with id {userId} could not be found");

			//Validate Location
			var loc = _iw8Ctx.IW8Locations.Find(locationId);

			if (loc == null)
				throw new EntityNotFoundException($"Location with id {locationId} could not be found");


			//Add location access
			usr.AddLocationAccess(loc);
			//Save Changes
			_iw8Ctx.SaveChanges();

			return NoContent();
		}

		/// <summary>
		/// Remove location from user
		/// </summary>
		/// <param name="userId">User to remove the location from</param>
		/// <param name="locationId">Location to remove</param>
		[HttpDelete("{locationId}")]
		[ProducesResponseType(204)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		public IActionResult RemoveUserLocation([FromRoute] int userId, [FromRoute] int locationId)
		{
			var authRslt = _authSvc.Authorize(Request, locationId);

			if (!authRslt.IsIW8Administrator && !authRslt.IsTelretiaEmployee)
				throw new InsufficientPermissionsException("Authenticated session must have an IXDERO Administrative permissions to complete this request");

			if (!authRslt.IsTelretiaEmployee)
			{
				//Non-PelraRio keys are restricted to their own company only.
				var lstSessionComp = authRslt.AuthedAccount.Locations
										.Select(location => location.CompanyId)
										.ToList();
				var reqLoc = _iw8Ctx.IW8Locations.Find(locationId);
				if (reqLoc != null && !lstSessionComp.Contains(reqLoc.CompanyId))
					throw new InsufficientPermissionsException("Session does not have access to the requested location");
			}

			//Query Database
			var usr = _iw8Ctx.IW8Users
					.Include(user => user.Locations)
					.ThenInclude(usrLoc => usrLoc.Location)
					.Include(user => user.Companies)
					.FirstOrDefault(usr => usr.Id == userId);

			//Validate User
			if (usr == null)
				throw new EntityNotFoundException($"User with id {userId} could not be found");

			//Validate Location
			var loc = _iw8Ctx.IW8Locations.Find(locationId);

			if (loc == null)
				throw new EntityNotFoundException($"Location with id {locationId} could not be found");


			//Remove location access
			usr.RemoveLocationAccess(loc);
			//Save Changes
			_iw8Ctx.SaveChanges();

			return NoContent();
		}
	}
}
