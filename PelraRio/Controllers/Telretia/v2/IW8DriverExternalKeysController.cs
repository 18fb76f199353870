/*
 * Serves HTTP endpoints to list, fetch, create and delete the external application keys of one
 * driver, whose id comes from the route. Each action authorizes the request through the injected
 * bundle's auth service and loads the driver with its locations and keys from the bundle's
 * database context. For callers who are not Telretia employees, it then requires a matching driver
 * location. The two read actions use no-tracking queries and filter or page in memory. Create and
 * delete load the driver tracked, so SaveChangesAsync persists changes to its key collection.
 * Errors are raised as the project's exception types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;

namespace PelraRio.Controllers.Telretia.v2;

[ApiController]
[Route("api/telretia/v2/IW8Drivers/{driverId}/ExternalKeys")]
[ApiExplorerSettings(GroupName = "General_V2")]
[Produces(("application/json"))]
[ProducesErrorResponseType(typeof(ErrorResultView))]
public class IW8DriverExternalKeysController : ControllerBase
{
	/// <summary>
	/// Shared by every action; it provides both the authorization service and the database context.
	/// </summary>
	private readonly iW8Bundle _iw8Bundle;

	public IW8DriverExternalKeysController( iW8Bundle ixdero )
	{
		_iw8Bundle = ixdero;
	}

	[HttpGet]
	[ProducesResponseType(typeof(SearchResultsView<IW8ExternalKeyView>), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetDriverExternalKeysAsync([FromRoute] int driverId, [FromQuery] Guid? applicationId = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 50 )
	{
		var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync( Request );

		// Keys and their applications are loaded eagerly with the driver and never written back,
		// so the in-memory filtering below cannot change stored data.
		var driver = _iw8Bundle.DbContext.IW8Drivers
			.Include( driver => driver.Locations ).ThenInclude( driverLoc => driverLoc.Location )
			.Include( driver=>driver.ExternalApplicationKeys ).ThenInclude( exKey=>exKey.ExternalApplication )
			.AsNoTracking()
			.FirstOrDefault( driver => driver.Id == driverId );

		if ( driver == null )
			throw new EntityNotFoundException();

		// A driver location passes if its CompanyId is among the caller's location company ids and
		// its LocationId is among the caller's location ids; the two lists are checked separately,
		// so for caller locations (company 1, location 10) and (company 2, location 20), a driver
		// location (company 1, location 20) also passes.
		if ( !authResult.IsTelretiaEmployee )
		{
			var authorizedCompanyIds = authResult.AuthedAccount.Locations.Select( loc => loc.CompanyId ).ToList();
			var authorizedLocationIds = authResult.AuthedAccount.Locations.Select( loc => loc.Id ).ToList();

			if ( !driver.Locations.Any( driverLoc =>
				    authorizedCompanyIds.Contains( driverLoc.CompanyId ) &&
				    authorizedLocationIds.Contains( driverLoc.LocationId ) ) )
				throw new InsufficientPermissionsException( "Session does not have permissions to view this entity" );
		}

		// Null means keys from all applications; the filter runs on the already loaded collection,
		// not in SQL.
		if ( applicationId != null )
		{
			driver.ExternalApplicationKeys = driver.ExternalApplicationKeys
				.Where(exKey=>exKey.ExternalApplicationID == applicationId)
				.ToList();
		}

		// TotalResults counts keys after the application filter and before paging. Keys are
		// ordered by RecordCreated; page 3 with pageSize 50 skips 100 and returns keys 101 to 150.
		// A page below 1 gives a negative skip, which LINQ treats as zero.
		var results = new SearchResultsView<IW8ExternalKeyView>()
		{
			MetaData = new ResultsMetaView()
			{
				PageNumber = page,
				PageSize = pageSize,
				TotalResults = driver.ExternalApplicationKeys.Count()
			},
			Results = driver.ExternalApplicationKeys
				.OrderBy( key => key.RecordCreated ).Skip( ( page - 1 ) * pageSize ).Take( pageSize )
				.Select( key => new IW8ExternalKeyView( key ) ).ToArray()
		};

		// Set after materializing, so on the last page it can be smaller than pageSize, and it is
		// zero past the end.
		results.MetaData.RecordsReturned = results.Results.Length;

		return Ok( results );
	}

	[HttpGet("{id}")]
	[ProducesResponseType(typeof(IW8ExternalKeyView), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetDriverExternalKeyByIdAsync([FromRoute] int driverId, [FromRoute] string id )
	{
		var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync( Request );

		Guid parsedId;
		// Any parse failure, whether bad format or null text, becomes an InvalidInputException
		// instead of escaping as a framework exception.
		try
		{
			parsedId = Guid.Parse( id );
		}
		catch
		{
			throw new InvalidInputException( "Id must be in a form of GUID" );
		}

		var driver = _iw8Bundle.DbContext.IW8Drivers
			.Include( driver => driver.Locations ).ThenInclude( driverLoc => driverLoc.Location )
			.Include( driver=>driver.ExternalApplicationKeys ).ThenInclude( exKey=>exKey.ExternalApplication )
			.AsNoTracking()
			.FirstOrDefault( driver => driver.Id == driverId );

		if ( driver == null )
			throw new EntityNotFoundException( "IXDERO Driver not found" );

		if ( !authResult.IsTelretiaEmployee )
		{
			var authorizedCompanyIds = authResult.AuthedAccount.Locations.Select( loc => loc.CompanyId ).ToList();
			var authorizedLocationIds = authResult.AuthedAccount.Locations.Select( loc => loc.Id ).ToList();

			if ( !driver.Locations.Any( driverLoc =>
				    authorizedCompanyIds.Contains( driverLoc.CompanyId ) &&
				    authorizedLocationIds.Contains( driverLoc.LocationId ) ) )
				throw new InsufficientPermissionsException( "Session does not have permissions to view this entity" );
		}

		// Searching only this driver's keys means an id that belongs to another driver's key is
		// reported as not found.
		var requestedKey = driver.ExternalApplicationKeys
			.FirstOrDefault( key => key.Id == parsedId );

		if ( requestedKey == null )
			throw new EntityNotFoundException( "External key does not exist" );

		return Ok( new IW8ExternalKeyView( requestedKey ) );
	}

	[HttpPost]
	[ProducesResponseType(typeof(IW8ExternalKeyView), StatusCodes.Status201Created)]
	public async Task<IActionResult> CreateDriverExternalKeyAsync([FromRoute] int driverId, [FromBody] IW8ExternalKeyRequest keyRequest )
	{
		// Model validation runs before authorization, so malformed bodies are rejected without an
		// auth call.
		if(!ModelState.IsValid)
			throw new InvalidInputException( ModelState );

		var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync( Request );

		// Tracked, unlike the read actions, so the key added below is detected and inserted on
		// save.
		var driver = _iw8Bundle.DbContext.IW8Drivers
			.Include( driver => driver.Locations ).ThenInclude( driverLoc => driverLoc.Location )
			.Include( driver=>driver.ExternalApplicationKeys )
			.FirstOrDefault( driver => driver.Id == driverId );

		if ( driver == null )
			throw new EntityNotFoundException();

		if ( !authResult.IsTelretiaEmployee )
		{
			var authorizedCompanyIds = authResult.AuthedAccount.Locations.Select( loc => loc.CompanyId ).ToList();
			var authorizedLocationIds = authResult.AuthedAccount.Locations.Select( loc => loc.Id ).ToList();

			if ( !driver.Locations.Any( driverLoc =>
				    authorizedCompanyIds.Contains( driverLoc.CompanyId ) &&
				    authorizedLocationIds.Contains( driverLoc.LocationId ) ) )
				throw new InsufficientPermissionsException( "Session does not have permissions to view this entity" );
		}

		#region External Keys
		// Guards against a null navigation collection before the duplicate check and Add.
		if ( driver.ExternalApplicationKeys == null )
			driver.ExternalApplicationKeys = new List<IW8DriverExternalKey>();

		// A duplicate needs the same application and a key name equal after upper-casing, and only
		// keys with no expiry or an expiry later than now in UTC count; an existing "Badge" key
		// that expired yesterday does not block a new "BADGE".
		var exKeyAlreadyExists = driver.ExternalApplicationKeys.Any( key => key.ExternalApplicationID == keyRequest.ExternalApplicationID && key.KeyName.ToUpper() == keyRequest.KeyName?.ToUpper() &&
		                                                                ( key.ExpireDateTime == null || key.ExpireDateTime.Value > DateTime.UtcNow ) );

		if ( exKeyAlreadyExists )
			throw new InvalidOperationException( "External Key with already exists" );

		// Checked separately because the driver query does not load applications that have no key
		// on this driver.
		var appExists = _iw8Bundle.DbContext.IW8ExternalApplications.Any( app => app.Id == keyRequest.ExternalApplicationID );

		if ( !appExists )
			throw new InvalidOperationException( "External application instance does not exist" );

		var newExKey = new IW8DriverExternalKey()
		{
			ExternalApplicationID = keyRequest.ExternalApplicationID,
			KeyName = keyRequest.KeyName,
			KeyValue = keyRequest.KeyValue,
			ExpireDateTime = keyRequest.Expires_UTC
		};

		driver.ExternalApplicationKeys.Add( newExKey );

		// The new key is inserted through the tracked driver's collection.
		await _iw8Bundle.DbContext.SaveChangesAsync();

		#endregion

		// Returned with an empty location and the view built from the just-saved entity.
		return Created( string.Empty, new IW8ExternalKeyView( newExKey ) );
	}

	[HttpDelete("{id}")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	public async Task<IActionResult> DeleteDriverExternalKeyAsync([FromRoute] int driverId, [FromRoute] string id )
	{
		var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync( Request );

		Guid parsedId;
		try
		{
			parsedId = Guid.Parse( id );
		}
		catch
		{
			throw new InvalidInputException( "Id must be in a form of GUID" );
		}

		// Tracked so that removing the key from the loaded collection is seen by the change
		// tracker on save.
		var driver = _iw8Bundle.DbContext.IW8Drivers
			.Include( driver => driver.Locations ).ThenInclude( driverLoc => driverLoc.Location )
			.Include( driver=>driver.ExternalApplicationKeys ).ThenInclude( exKey=>exKey.ExternalApplication )
			.FirstOrDefault( driver => driver.Id == driverId );

		if ( driver == null )
			throw new EntityNotFoundException( "IXDERO Driver not found" );

		if ( !authResult.IsTelretiaEmployee )
		{
			var authorizedCompanyIds = authResult.AuthedAccount.Locations.Select( loc => loc.CompanyId ).ToList();
			var authorizedLocationIds = authResult.AuthedAccount.Locations.Select( loc => loc.Id ).ToList();

			if ( !driver.Locations.Any( driverLoc =>
				    authorizedCompanyIds.Contains( driverLoc.CompanyId ) &&
				    authorizedLocationIds.Contains( driverLoc.LocationId ) ) )
				throw new InsufficientPermissionsException( "Session does not have permissions to view this entity" );
		}

		var requestedKey = driver.ExternalApplicationKeys
			.FirstOrDefault( key => key.Id == parsedId );

		if ( requestedKey == null )
			throw new EntityNotFoundException( "External key does not exist" );

		driver.ExternalApplicationKeys.Remove( requestedKey );

		await _iw8Bundle.DbContext.SaveChangesAsync();

		// Success returns 204 with no body.
		return NoContent();
	}
}
