using Microsoft.Extensions.Caching.Memory;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.Extensions;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Security
{
    public class iW8Bundle
    {
        public readonly TelretiaAuthorization AuthSvc;
        public readonly iW8SettingsSecurityContext DbContext;
        private readonly IMemoryCache _cache;

        public iW8Bundle(iW8SettingsSecurityContext iW8Ctx, IMemoryCache memoryCache)
        {
            DbContext = iW8Ctx;
            AuthSvc = new TelretiaAuthorization(iW8Ctx, memoryCache);
            _cache = memoryCache;
        }

        /// <summary>
        /// A yard has one connection string for reads and writes, so writable does not change the
        /// context: callers pass it to say what they mean to do, and tracking follows
        /// disableDefaultTracking alone (a patch saves through a context asked for with writable
        /// false).
        /// </summary>
        public WeighingSystemContext CreateW8Context(int locationId, bool disableDefaultTracking = false, bool writable = true)
        {
            // initialise connection details
            var connString = _cache.GetConnectionString(locationId);

            if (String.IsNullOrWhiteSpace(connString))
            {
                var location = DbContext.IW8Locations.Find(locationId);
                if (location == null)
                {
                    throw new EntityNotFoundException($"Unable to locate location by id {locationId}");
                }
                connString = location.ConnString;
                _cache.SetConnectionString(locationId, connString);
            }

            // create new context
            return ContextBuilder.CreateW8Context(
                locationId,
                connString,
                disableDefaultTracking);
        }

        public WeighingSystemContext CreateW8Context(IW8Locations location, bool disableDefaultTracking = false)
        {
            _cache.SetConnectionString(location.Id, location.ConnString);

            return ContextBuilder.CreateW8Context(location.Id, location.ConnString, disableDefaultTracking);
        }
    }
}
