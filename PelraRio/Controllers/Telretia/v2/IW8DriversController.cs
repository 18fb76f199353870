using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v2
{
    [ApiController]
    [Produces("application/json")]
    [Route("api/telretia/v2/[controller]")]
    [ProducesErrorResponseType(typeof(ErrorResultView))]
    [ApiExplorerSettings(GroupName = "General_V2")]
    public class IW8DriversController : ControllerBase
    {
        private readonly iW8Bundle _iw8Bundle;

        public IW8DriversController(iW8Bundle ixdero)
        {
            _iw8Bundle = ixdero;
        }

        /// <summary>
        /// Retrieves a summary of all ixdeRo drivers. Response embeds iW8DriverLocations.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// </remarks>
        /// <param name="search">
        /// Searches ixdeRo Driver email address with "contains" behavior, CASE INSENSITIVE<br />
        /// ex: thom => matches 'thomas@mail.example' and 'test.thomas@mail.example'<br />
        /// </param>
        /// <param name="companyId">Optional route variable for company</param>
        /// <param name="locationId">Optional route variable for ixdeRo location</param>
        /// <param name="page">Optional page number for paginating large responses (default: 1)</param>
        /// <param name="pageSize">Optional page size for paginating large responses (default: 50)</param>
        /// <returns>
        /// Returns an array of matching ixdeRo Driver configurations
        /// </returns>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<DriversView>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetDriversAsync([FromQuery] string? search = null, [FromQuery] int? companyId = null, [FromQuery] int? locationId = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
        {
            // Verify session has proper Roles to perform query
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            // Perform query
            IQueryable<IW8Drivers> iw8DriversQuery = _iw8Bundle.DbContext.IW8Drivers.Include(driver => driver.Locations).ThenInclude(driverLoc => driverLoc.Location);

            List<int> userCompanyIds = authResult.AuthedAccount.Locations.Select(loc => loc.CompanyId).ToList();
            List<int> userLocationIds = authResult.AuthedAccount.Locations.Select(loc => loc.Id).ToList();

            if (authResult.IsTelretiaEmployee && (companyId != null || locationId != null))
            {
                // Telretia employees can use location and company ids to look up drivers. This block targets such requests
                StringBuilder sqlQuery = new StringBuilder("SELECT [DriverID] FROM [ixdeRo_DriverLocations] WHERE");

                if (companyId != null)
                {
                    sqlQuery.Append($" [CompanyID] = {companyId}");
                }

                if (companyId != null && locationId != null)
                {
                    sqlQuery.Append(" AND");
                }

                if (locationId != null)
                {
                    sqlQuery.Append($" [LocationID] = {locationId}");
                }                

                List<int> iw8DriverIds = _iw8Bundle.DbContext.Database.ExecuteScalarCollection<int>(sqlQuery.ToString());

                iw8DriversQuery = iw8DriversQuery.Where(driver => iw8DriverIds.Contains(driver.Id));
            }
            else if (!authResult.IsTelretiaEmployee)
            {
                // Non-telretia employees will by definition only have access to companyIds/locationIds that they are assigned via their account.
                // DriverLocation roles work off the same principles. We'll do a sub-select here to identify all driverIds that match a location through
                // DriverLocation that the session has access to
                string sqlQuery;
                if (companyId != null)
                {
                    if (!userCompanyIds.Contains(companyId.Value))
                    {
                        throw new InsufficientPermissionsException($"Session does not have access to company id {companyId}");
                    }
                    else
                    {
                        userCompanyIds = new List<int>() { companyId.Value };
                    }
                }                

                if (locationId != null)
                {
                    if (!userLocationIds.Contains(locationId.Value))
                    {
                        throw new InsufficientPermissionsException($"Session does not have access to location id {locationId}");
                    }
                    else
                    {
                        userLocationIds = new List<int>() { locationId.Value };
                    }
                }

                sqlQuery = $"SELECT [DriverID] FROM [ixdeRo_DriverLocations] WHERE [CompanyID] IN ({string.Join(',', userCompanyIds)}) AND [LocationID] IN ({string.Join(',', userLocationIds)});";

                List<int> iw8DriverIds = _iw8Bundle.DbContext.Database.ExecuteScalarCollection<int>(sqlQuery);

                iw8DriversQuery = iw8DriversQuery.Where(driver => iw8DriverIds.Contains(driver.Id));
            }            

            // Replicate search functionality from ixdeRo
            if (!string.IsNullOrEmpty(search))
            {
                search = search.ToUpper();
                iw8DriversQuery = iw8DriversQuery.Where(driver => driver.Email.ToUpper().Contains(search));
            }

            iw8DriversQuery = iw8DriversQuery.Filter(authResult);

            SearchResultsView<DriversView> results = new SearchResultsView<DriversView>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = iw8DriversQuery.Count()
                }
            };

            results.Results = await iw8DriversQuery.OrderBy(driver => driver.Id).Skip((page - 1) * pageSize).Take(pageSize).Select(driver => new DriversView(driver)).ToArrayAsync();
            results.MetaData.RecordsReturned = results.Results.Length;

            return Ok(results);
        }

        /// <summary>
        /// Retrieves details about a ixdeRo driver by Id. Response embeds iW8DriverLocations.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// </remarks>
        /// <param name="id">ixdeRo Driver Id</param>
        /// <returns>Returns an ixdeRo driver configurations or an error message if Id does not exist</returns>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(DriversView), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetDriverByIdAsync([FromRoute] int id)
        {
            // Verify session has proper Roles to perform query
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            IW8Drivers driver = _iw8Bundle.DbContext.IW8Drivers.Include(driver => driver.Locations).ThenInclude(driverLoc => driverLoc.Location).AsNoTracking().FirstOrDefault(driver => driver.Id == id);

            if (driver == null)
            {
                throw new EntityNotFoundException();
            }

            // Verify session has access to environment
            // Telretia employees are allowed to view any ixdeRo driver, ixdeRo administrators are limited by their authorized companies and locations
            if (!authResult.IsTelretiaEmployee)
            {
                List<int> authorizedCompanyIds = authResult.AuthedAccount.Locations.Select(loc => loc.CompanyId).ToList();
                List<int> authorizedLocationIds = authResult.AuthedAccount.Locations.Select(loc => loc.Id).ToList();

                if (!driver.Locations.Any(driverLoc => authorizedCompanyIds.Contains(driverLoc.CompanyId) && authorizedLocationIds.Contains(driverLoc.LocationId)))
                {
                    throw new InsufficientPermissionsException("Session does not have permissions to view this entity");
                }
            }

            return Ok(new DriversView(driver));
        }

        /// <summary>
        /// Creates an ixdeRo Driver. Response embeds iW8DriverLocations.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// </remarks>
        /// <param name="driverRequest">ixdeRo Driver Request</param>
        /// <returns>Returns an ixdeRo driver configurations</returns>
        [HttpPost]
        [ProducesResponseType(typeof(DriversView), StatusCodes.Status201Created)]
        public async Task<IActionResult> PostIW8DriverAsync([FromBody] ModifyIW8DriverRequest driverRequest)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Verify session has proper Roles to perform query
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            IW8Drivers dbDriver = new IW8Drivers
            {
                RecordCreated = DateTime.UtcNow,
                RecordDeleted = false,
                RefNo = driverRequest.RefNo,
                RegNo = driverRequest.RegNo,
                Name = driverRequest.Name,
                Email = driverRequest.Email,
                Password = driverRequest.Password,
                Locations = new List<IW8DriverLocations>(),
                VehicleLocations = new List<iW8DriverVehicleLocation>()
            };

            List<IW8DriverVehicleRequest> vehicleRequests = new List<IW8DriverVehicleRequest>();
            if (driverRequest.Vehicles?.Count > 0)
            {       
                // Validate IXDERO Driver Vehicle request
                vehicleRequests = await ValidateVehicleRequestsAsync(driverRequest.Vehicles);
            }

            if (authResult.IsTelretiaEmployee)
            {
                // Migrate legacy code
                if (vehicleRequests.Count > 0)
                {
                    // grouping vehicle requests by ixdeRo location id
                    foreach (var group in vehicleRequests.GroupBy(req => req.IXDERO_LocationID))
                    {
                        // add as many driver locations as the vehicle request array implies
                        dbDriver.Locations.Add(new IW8DriverLocations() { LocationId = group.Key, CompanyId = group.First().GetCompanyId()!.Value, RecordCreated = DateTime.UtcNow, RecordDeleted = false });

                        // driver vehicles request
                        dbDriver.VehicleLocations = dbDriver.VehicleLocations.Concat(group.Select(vehicleRequest =>
                        new iW8DriverVehicleLocation
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                            W8_VehicleID = vehicleRequest.W8_VehicleID
                        })).ToList();
                    }
                }
                // Legacy code, previously there wasn't a check for error where vehicles option is sent with empty array but iw8locationid is sent with or without values
                // without this `else if` statement, it would bypass here
                else if (driverRequest.IW8LocationsIds != null && driverRequest.IW8LocationsIds.Count > 0)
                {
                    // Validate IXDERO locations and assign driver to locations
                    driverRequest.IW8LocationsIds = driverRequest.IW8LocationsIds.Distinct().ToList();

                    driverRequest.IW8LocationsIds.ForEach(requestLocationId =>
                    {
                        if (!_iw8Bundle.DbContext.IW8Locations.Any(loc => loc.Id == requestLocationId))
                        {
                            throw new InvalidInputException($"Location ID {requestLocationId} does not exist");
                        }                        

                        dbDriver.Locations.Add(new IW8DriverLocations
                        {
                            LocationId = requestLocationId,
                            CompanyId = _iw8Bundle.DbContext.IW8Locations.Find(requestLocationId).CompanyId,
                            RecordCreated = DateTime.UtcNow,
                            RecordDeleted = false
                        });
                    });
                }
            }
            else if (authResult.IsIW8Administrator)
            {
                // Migrate legacy code
                if (vehicleRequests.Count > 0)
                {
                    // grouping vehicle requests by ixdeRo location id
                    foreach (var group in vehicleRequests.GroupBy(req => req.IXDERO_LocationID))
                    {
                        // verify session has access to locationid
                        if (!authResult.HasLocationAccess(group.Key))
                        {
                            throw new InsufficientPermissionsException($"Session does not have access to location id {group.Key}");
                        }

                        // add as many driver locations as the vehicle request array implies
                        dbDriver.Locations.Add(new IW8DriverLocations() { LocationId = group.Key, CompanyId = group.First().GetCompanyId()!.Value, RecordCreated = DateTime.UtcNow, RecordDeleted = false });

                        // driver vehicles request
                        dbDriver.VehicleLocations = dbDriver.VehicleLocations.Concat(group.Select(vehicleRequest =>
                        new iW8DriverVehicleLocation
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                            W8_VehicleID = vehicleRequest.W8_VehicleID
                        })).ToList();
                    }
                }
                // Legacy code, previously there wasn't a check for error where vehicles option is sent with empty array but iw8locationid is sent with or without values
                // without this `else if` statement, it would bypass here
                else if (driverRequest.IW8LocationsIds != null && driverRequest.IW8LocationsIds.Count > 0)
                {
                    driverRequest.IW8LocationsIds = driverRequest.IW8LocationsIds.Distinct().ToList();

                    driverRequest.IW8LocationsIds.ForEach(requestLocationId =>
                    {
                        if (!authResult.HasLocationAccess(requestLocationId))
                        {
                            throw new InsufficientPermissionsException($"Session does not have access to location id {requestLocationId}");
                        }

                        dbDriver.Locations.Add(new IW8DriverLocations {
                            LocationId = requestLocationId,
                            CompanyId = authResult.AuthedAccount.Locations.First(loc => loc.Id == requestLocationId).CompanyId,
                            RecordCreated = DateTime.UtcNow,
                            RecordDeleted = false
                        });
                    });
                }
            }
            else
            {
                throw new InsufficientPermissionsException($"Request requires session to have IXDERO Administrative permissions");
            }            

            _iw8Bundle.DbContext.IW8Drivers.Add(dbDriver);

            await _iw8Bundle.DbContext.SaveChangesAsync();

            return StatusCode(StatusCodes.Status201Created, new DriversView(dbDriver));
        }

        /// <summary>
        /// Updates an ixdeRo driver. Response embeds ixdeRo driver locations.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// Administrators cannot remove drivers from companies outside of their session's locations<br />
        /// </remarks>
        /// <param name="id">Driver Id</param>
        /// <param name="driverRequest">Driver Request</param>
        /// <returns>Returns an ixdeRo Driver configurations</returns>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(DriversView), StatusCodes.Status200OK)]
        public async Task<IActionResult> PutIW8Drivers([FromRoute] int id, [FromBody] ModifyIW8DriverRequest driverRequest)
        {
            // Verify session has proper Roles to perform request
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            // Required EF ops
            IW8Drivers driver = _iw8Bundle.DbContext.IW8Drivers.Include(driver => driver.Locations).Include(driver => driver.VehicleLocations).FirstOrDefault(driver => driver.Id == id);

            if (driver == null)
            {
                throw new EntityNotFoundException();
            }

            if (!authResult.IsTelretiaEmployee)
            {
                if (authResult.IsIW8Administrator)
                {
                    // ixdero admin can only remove drivers assigned in companies that the admin has access to
                    foreach (IW8DriverLocations driverLoc in driver.Locations)
                    {
                        if (!authResult.HasCompanyAccess(driverLoc.CompanyId))
                        {
                            throw new InsufficientPermissionsException($"Session must have access to all driver companies to complete this request. Session does not have access to company id {driverLoc.CompanyId}");
                        }
                    }
                }
            }

            // Migrate legacy code
            driver.RecordDeleted = driverRequest.RecordDeleted ?? false;
            driver.RefNo = driverRequest.RefNo;
            driver.Name = driverRequest.Name;
            driver.Password = driverRequest.Password;
            if (driverRequest.Vehicles != null)
                driver.VehicleLocations.Clear();

            if (driverRequest.IW8LocationsIds != null)
                driver.Locations.Clear();

            List<IW8DriverVehicleRequest>? vehicleRequests = null;
            if (driverRequest.Vehicles?.Count > 0)
            {
                // Validate IXDERO Driver Vehicle request
                vehicleRequests = await ValidateVehicleRequestsAsync(driverRequest.Vehicles);
            }

            if (authResult.IsTelretiaEmployee)
            {
                // Migrate legacy code
                if (vehicleRequests?.Count > 0)
                {
                    // grouping vehicle requests by ixdeRo location id
                    foreach (var group in vehicleRequests.GroupBy(req => req.IXDERO_LocationID))
                    {
                        // add as many driver locations as the vehicle request array implies
                        if (!driver.Locations.Any(loc => loc.LocationId == group.Key))
                            driver.Locations.Add(new IW8DriverLocations() { LocationId = group.Key, CompanyId = group.First().GetCompanyId()!.Value, RecordCreated = DateTime.UtcNow, RecordDeleted = false });

                        // driver vehicles request
                        driver.VehicleLocations = driver.VehicleLocations.Concat(group.Select(vehicleRequest =>
                        new iW8DriverVehicleLocation
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                            W8_VehicleID = vehicleRequest.W8_VehicleID
                        })).ToList();
                    }
                }
                if (driverRequest.IW8LocationsIds != null)
                {
                    // Validate IXDERO locations and assign driver to locations
                    driverRequest.IW8LocationsIds = driverRequest.IW8LocationsIds.Distinct().ToList();

                    driverRequest.IW8LocationsIds.ForEach(requestLocationId =>
                    {
                        if (!_iw8Bundle.DbContext.IW8Locations.Any(loc => loc.Id == requestLocationId))
                        {
                            throw new InvalidInputException($"Location ID {requestLocationId} does not exist");
                        }

                        // Check if requested ixdeRo location exists in driver's locations
                        if (!driver.Locations.Any(loc => loc.LocationId == requestLocationId))
                        {
                            driver.Locations.Add(new IW8DriverLocations
                            {
                                LocationId = requestLocationId,
                                CompanyId = _iw8Bundle.DbContext.IW8Locations.Find(requestLocationId).CompanyId,
                                RecordCreated = DateTime.UtcNow,
                                RecordDeleted = false
                            });
                        }
                    });

                    // Remove duplicates
                    driverRequest.IW8LocationsIds = driverRequest.IW8LocationsIds.Distinct().ToList();
                }
            }
            else if (authResult.IsIW8Administrator)
            {
                // Migrate legacy code
                if (vehicleRequests?.Count > 0)
                {
                    // grouping vehicle requests by ixdeRo location id
                    foreach (var group in vehicleRequests.GroupBy(req => req.IXDERO_LocationID))
                    {
                        // verify session has access to locationid
                        if (!authResult.HasLocationAccess(group.Key))
                        {
                            throw new InsufficientPermissionsException($"Session does not have access to location id {group.Key}");
                        }

                        // add as many driver locations as the vehicle request array implies
                        if (!driver.Locations.Any(loc => loc.LocationId == group.Key))
                            driver.Locations.Add(new IW8DriverLocations() { LocationId = group.Key, CompanyId = group.First().GetCompanyId()!.Value, RecordCreated = DateTime.UtcNow, RecordDeleted = false });

                        // driver vehicles request
                        driver.VehicleLocations = driver.VehicleLocations.Concat(group.Select(vehicleRequest =>
                        new iW8DriverVehicleLocation
                        {
                            RecordCreated = DateTime.UtcNow,
                            RecordEdited = DateTime.UtcNow,
                            RecordDeleted = false,
                            ixdeRo_LocationID = vehicleRequest.IXDERO_LocationID,
                            W8_VehicleID = vehicleRequest.W8_VehicleID
                        })).ToList();
                    }
                }
                if (driverRequest.IW8LocationsIds != null)
                {
                    // Validate IXDERO locations and assign driver to locations
                    driverRequest.IW8LocationsIds = driverRequest.IW8LocationsIds.Distinct().ToList();

                    driverRequest.IW8LocationsIds.ForEach(requestLocationId =>
                    {
                        if (!authResult.HasLocationAccess(requestLocationId))
                        {
                            throw new InvalidInputException($"Location ID {requestLocationId} does not exist");
                        }

                        // Check if requested ixdeRo location exists in driver's locations
                        if (!driver.Locations.Any(loc => loc.LocationId == requestLocationId))
                        {
                            driver.Locations.Add(new IW8DriverLocations
                            {
                                LocationId = requestLocationId,
                                CompanyId = authResult.AuthedAccount.Locations.First(loc => loc.Id == requestLocationId).CompanyId,
                                RecordCreated = DateTime.UtcNow,
                                RecordDeleted = false
                            });
                        }
                    });
                }
            }
            else
            {
                throw new InsufficientPermissionsException($"Request requires session to have ixdeRo Adminstrative permissions");
            }

            await _iw8Bundle.DbContext.SaveChangesAsync();

            return Ok(new DriversView(driver));
        }

        /// <summary>
        /// Updates an existing ixdeRo driver via JSON-PATCH. Response embeds its iW8DriverLocations.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// ixdeRo administrators may only edit drivers assigned to their sessions' locationIds<br />
        /// </remarks>
        /// <param name="id">ixdeRo Driver Id</param>
        /// <param name="patchDoc">JSON-PATCH document</param>
        /// <returns>Returns an ixdeRo driver or an error message if Id does not exist</returns>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(DriversView), StatusCodes.Status200OK)]
        public async Task<IActionResult> PatchIW8Drivers([FromRoute] int id, [FromBody] JsonPatchDocument patchDoc)
        {
            // Verify session has proper Roles to perform query
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            IW8Drivers driver = _iw8Bundle.DbContext.IW8Drivers.Include(driver => driver.Locations).FirstOrDefault(driver => driver.Id == id);

            if (driver == null)
            {
                throw new EntityNotFoundException();
            }

            if (!authResult.IsTelretiaEmployee)
            {
                if (!authResult.IsIW8Administrator)
                {
                    throw new InsufficientPermissionsException("Request requires session to have ixdeRo Adminstrative permissions");
                }

                List<int> authorizedCompanyIds = authResult.AuthedAccount.Locations.Select(loc => loc.CompanyId).ToList();
                List<int> authorizedLocationIds = authResult.AuthedAccount.Locations.Select(loc => loc.Id).ToList();

                if (!driver.Locations.Any(driverLoc => authorizedCompanyIds.Contains(driverLoc.CompanyId) && authorizedLocationIds.Contains(driverLoc.LocationId)))
                {
                    throw new InsufficientPermissionsException("Session does not have permissions to view this entity");
                }
            }

            EntityPatch entityPatch = new EntityPatch();

            bool isValidPatch = entityPatch.ValidatePatchDoc(typeof(IW8Drivers), patchDoc);

            if (!isValidPatch)
            {
                throw new InvalidInputException(entityPatch.LastError!);
            }

            // Edit driver
            patchDoc.ApplyTo(driver);

            await _iw8Bundle.DbContext.SaveChangesAsync();

            return Ok(new DriversView(driver));
        }

        /// <summary>
        /// Removes an ixdeRo driver via its Id. This operation cannot be undone.
        /// </summary>
        /// <remarks>
        /// Required Roles: telretia_employee, ixdero_drivers_admin<br />
        /// Administrators cannot remove drivers from companies outside of their session's locations<br />
        /// </remarks>
        /// <param name="id">ixdeRo Driver Id</param>
        /// <returns>Returns no content</returns>
        [HttpDelete("{id}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        public async Task<IActionResult> DeleteIW8Driver([FromRoute] int id)
        {
            // Verify session has proper Roles to perform request
            AuthResult authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request);

            IW8Drivers driver = _iw8Bundle.DbContext.IW8Drivers.Include(driver => driver.Locations).FirstOrDefault(driver => driver.Id == id);

            if (driver == null)
            {
                throw new EntityNotFoundException();
            }

            if (authResult.IsTelretiaEmployee)
            {
                _iw8Bundle.DbContext.IW8Drivers.Remove(driver);
            }
            else if (authResult.IsIW8Administrator)
            {
                foreach (IW8DriverLocations driverLoc in driver.Locations)
                {
                    if (!authResult.HasCompanyAccess(driverLoc.CompanyId))
                    {
                        throw new InsufficientPermissionsException($"Session must have access to all driver companies to complete this request. Session does not have access to company id {driverLoc.CompanyId}");
                    }
                }

                _iw8Bundle.DbContext.IW8Drivers.Remove(driver);
            }
            else
            {
                throw new InsufficientPermissionsException();
            }

            await _iw8Bundle.DbContext.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Validates IW8DriverVehicleRequests at their ixdeRo locations - used to async validate multiple locations during ixdero driver modifications
        /// </summary>
        /// <returns>The validated vehicle requests; throws if any request is invalid</returns>
        private async Task<List<IW8DriverVehicleRequest>> ValidateVehicleRequestsAsync(List<IW8DriverVehicleRequest> vehicleRequests)
        {
            // Verify that all the vehicles being requested to be assigned to the driver exist in respective ixdeRo environments
            List<Task<List<Tuple<bool, IW8DriverVehicleRequest>>>> tasks = new List<Task<List<Tuple<bool, IW8DriverVehicleRequest>>>>();
            foreach (var locationGroup in vehicleRequests.GroupBy(vehicleRequest => vehicleRequest.IXDERO_LocationID))
            {                
                IW8Locations iw8Location = _iw8Bundle.DbContext.IW8Locations.Find((int)locationGroup.Key);

                tasks.Add(Task.Run(() =>
                {
                    List<Tuple<bool, IW8DriverVehicleRequest>> results = new List<Tuple<bool, IW8DriverVehicleRequest>>(1);

                    using (WeighingSystemContext W8DbContext = _iw8Bundle.CreateW8Context(iw8Location))
                    {
                        foreach (IW8DriverVehicleRequest vehicleRequest in locationGroup)
                        {
                            vehicleRequest.SetCompanyID(iw8Location.CompanyId);

                            results.Add(new Tuple<bool, IW8DriverVehicleRequest>(
                                W8DbContext.Vehicles.Any(v => v.Id == vehicleRequest.W8_VehicleID),
                                vehicleRequest
                            ));
                        }
                    }

                    return results;
                }));
            }

            var results_raw = await Task.WhenAll(tasks);
            var results = results_raw.SelectMany(result => result).ToList();                       

            // Validate that all requests are valid
            if (results.Any(req => !req.Item1))
            {
                StringBuilder sb = new StringBuilder("The following vehicle request(s) are invalid");
                foreach (var tuple in results.Where(req => !req.Item1))
                {                    
                    sb.Append($"\r\n-> W8_VehicleId: {tuple.Item2.W8_VehicleID}  ixdeRo_LocationID: {tuple.Item2.IXDERO_LocationID}");
                }

                throw new InvalidInputException(sb.ToString());
            }

            return results.Select(itm => itm.Item2).ToList();
        }
    }
}
