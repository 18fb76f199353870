using Microsoft.EntityFrameworkCore;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Data.SqlClient;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace PelraRio.SQL
{
    /// <summary>
    /// Builds EF Core contexts and raw connections for the central settings database and for each
    /// yard's weighing database, resolving a yard's connection string through the settings
    /// database.
    /// </summary>
    public static class ContextBuilder
    {
        // This property variable is a compact list of the EU yard ids.  I've defined it here so that it only needs to 
        // be defined once.  The right way to handle this is to add a field within the iW8Location table that can be easily
        // read when a context is created, but there isn't a good reason to bother with that now.  That would be a better route
        // if we were to add more AMEA sites in there.
        private static readonly int[] m_euLocationIds = { 2245 };

        /// <summary>
        /// Each call returns a new context the caller owns and must dispose;
        /// MultipleActiveResultSets is always written, so it is off unless asked for.
        /// </summary>
        public static iW8SettingsSecurityContext CreateIW8Context(bool disableDefaultTracking = false, bool allowMultipleActive = false)
        {
            var builder = new DbContextOptionsBuilder<iW8SettingsSecurityContext>();

            SqlConnectionStringBuilder connectionString = new(DBAccess.IW8ConnectionString);
            connectionString.MultipleActiveResultSets = allowMultipleActive;

            builder.UseDatabase(connectionString.ConnectionString);

            if (disableDefaultTracking)
            {
                builder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
            }
            return new iW8SettingsSecurityContext(builder.Options);
        }

        public static WeighingSystemContext CreateW8Context(int locationId, bool disableDefaultTracking = false)
        {
            // The settings context created here is never disposed by this method. SingleOrDefault
            // throws if more than one location row shares the id.
            IW8Locations? location = CreateIW8Context().IW8Locations.SingleOrDefault(location => location.Id == locationId);
            if (location is null) throw new LocationNotFoundException($"Unable to locate location entry by id {locationId}");
            // ConnString is asserted non-null; a location row with no connection string reaches
            // UseSqlServer as null.
            return CreateW8Context(location.Id, location.ConnString!, disableDefaultTracking);
        }

        public static WeighingSystemContext CreateW8Context(int locationId, iW8SettingsSecurityContext ixdero, bool disableDefaultTracking = false)
        {
            // Find checks the context's tracked entities before querying, so an entity already
            // loaded in ixdero is returned without a round trip.
            IW8Locations? location = ixdero.IW8Locations.Find(locationId);
            if (location is null) throw new LocationNotFoundException($"Unable to locate location entry by id {locationId}");
            return CreateW8Context(location.Id, location.ConnString!, disableDefaultTracking);
        }

        public static WeighingSystemContext CreateW8Context(IW8Locations location, bool disableDefaultTracking = false)
        {
            return CreateW8Context(location.Id, location.ConnString!, disableDefaultTracking);
        }

        /// <summary>
        /// Opens a connection just to read the schema version, so an unreachable database fails
        /// here rather than on first query. Any failure, including a bad connection string, is
        /// rewrapped with the location id.
        /// </summary>
        public static WeighingSystemContext CreateW8Context(int locationId, string connectionString, bool disableDefaultTracking = false)
        {
            try
            {
                var builder = new DbContextOptionsBuilder<WeighingSystemContext>();
                builder.UseDatabase(connectionString);

                if (disableDefaultTracking)
                {
                    builder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
                }

                return new WeighingSystemContext(builder.Options, GetW8DbVersion(connectionString), locationId);

            } catch (Exception ex)
            {
                throw new Exception($"Failed to establish a connection to the target database for the location {locationId}", ex);  
            }
        }

        public static System.Data.Common.DbConnection CreateW8SqlConnection(int locationId)
        {
            return CreateW8SqlConection(locationId, null);
        }

        public static System.Data.Common.DbConnection CreateW8SqlConection(int locationId, iW8SettingsSecurityContext? iw8Ctx)
        {
            if (iw8Ctx is null) { iw8Ctx = CreateIW8Context(); }
            // FirstOrDefault yields null for an unknown id, so the connection is built with a null
            // string and only fails when opened. A settings context created here is not disposed.
            return CreateW8SqlConnection(iw8Ctx.IW8Locations.Where(location => location.Id == locationId).Select(location => location.ConnString!).FirstOrDefault());
        }

        public static System.Data.Common.DbConnection CreateW8SqlConnection(string connectionString)
        {
            return DatabaseProvider.CreateConnection(connectionString);
        }

        /// <summary>
        /// Version comes from the AppSettings row named AppDBVersion; if that row is missing the
        /// fallback "6.13.00" is used. Only the first row is read.
        /// </summary>
        public static string GetW8DbVersion(string connectionString)
        {
            var dbVersion = string.Empty;
            using (var conn = DatabaseProvider.CreateConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT [Value] FROM [AppSettings] WHERE [Name] = 'AppDBVersion'";
                    using var dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        dr.Read();
                        dbVersion = dr[0].ToString()!;
                    } else
                    {
                        dbVersion = "6.13.00";
                    }
                }
            }
            return dbVersion;
        }
    }
}
