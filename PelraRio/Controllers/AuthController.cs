/*
 * Handles driver sign-in and builds a login payload. The posted credentials go to
 * TelretiaAuthorization, which opens a session, and the authenticated account is read as a driver.
 * That driver's location links are grouped by company and matched with the scales at those
 * locations. The session key, its expiry and a nested company, location and scale tree go back as
 * one object, or inside a one-element array when the caller asks for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using PelraRio.Security.Authorization;
using PelraRio.Security.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Controllers
{
    [Route("api/[controller]")]
    [ApiExplorerSettings(GroupName = "TelretiaMObile")]
    public class AuthController : Controller
    {
        private readonly iW8SettingsSecurityContext _context;
        public AuthController(iW8SettingsSecurityContext context)
        {
            _context = context;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] DriverCredentials data)
        {
            TelretiaAuthorization authorization = new TelretiaAuthorization(_context);
            // A null third argument and AccountType.Driver are passed, and the account on the
            // result is expected to be an IW8Drivers.
            AuthResult result = await authorization.CreateNewSessionAsync(data, Request, null, AccountType.Driver);

            IW8Drivers driver = result.AuthedAccount.Account as IW8Drivers;

            // Grouping is by CompanyId, so links at companies 5, 5 and 7 give two groups: 5 with
            // two locations and 7 with one. The grouping is lazy and runs only when the response
            // is serialized.
            IEnumerable<IGrouping<int, IW8DriverLocations>> companyGroup = driver.Locations.GroupBy(opt => opt.CompanyId);
            List<int> driverLocationIds = driver.Locations.Select(opt => opt.LocationId).ToList();
            // This runs once as a single query, with the id list acting as an IN filter. Each
            // scale is reduced to its location, id and name, so the nested Select only filters
            // this in-memory list.
            List<IW8Scales> driverScales = _context.IW8Scales.Where(opt => driverLocationIds.Contains(opt.LocationId)).Select(opt => new IW8Scales() { LocationId = opt.LocationId, Id = opt.Id, Name = opt.Name }).ToList();

            var response = new
            {
                driver.Id,
                driver.Name,
                driver.Email,
                driver.RegNo,
                result.SessionKey,
                result.SessionExp,
                LocationId = driver.Locations.FirstOrDefault()?.LocationId,
                CompanyId = driver.Locations.FirstOrDefault()?.CompanyId,
                Locations = companyGroup.Select(comp => new
                {
                    CompanyId = comp.Key,
                    RecordDeleted = comp.FirstOrDefault()?.Company.RecordDeleted,
                    CompanyName = comp.FirstOrDefault()?.Company.Name,
                    Locations = comp.Select(loc => new
                    {
                        LocationId = loc.Location.Id,
                        LocationName = loc.Location.Name,
                        LocationIcon = loc.Location.Cdnurl,
                        Scales = driverScales.Where(scale => scale.LocationId == loc.LocationId).Select(opt => opt.Id)
                    })
                }),
            };

            // The same object is returned either bare or wrapped as the only element of an array,
            // depending on the client's ResponseAsArray flag.
            if (!(data.ResponseAsArray))
            {
                return Ok(response);
            }
            else
            {
                return Ok(new object[] { response });
            }
        }
    }
}
