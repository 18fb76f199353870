using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerStandIn;

namespace PelraRio.SQL
{
    /// <summary>
    /// Every context and raw connection of the program is made here: SQL Server, or the SQLite
    /// stand-in (stubs/SqlServerStandIn) where the "SqlServerStandIn" setting turns it on.
    /// </summary>
    public static class DatabaseProvider
    {
        public static bool UseStandIn = false;

        public static DbContextOptionsBuilder UseDatabase(this DbContextOptionsBuilder builder, string connectionString)
        {
            return UseStandIn ? builder.UseSqlServerStandIn(StandInConnectionString(connectionString)) : builder.UseSqlServer(connectionString);
        }

        public static DbConnection CreateConnection(string connectionString)
        {
            return UseStandIn ? new StandInConnection(StandInConnectionString(connectionString)) : new SqlConnection(connectionString);
        }

        // DbParameterCollection has no AddWithValue; both providers' collections have one.
        public static void AddWithValue(this DbParameterCollection parameters, string parameterName, object value)
        {
            if (parameters is SqlParameterCollection sqlParameters) sqlParameters.AddWithValue(parameterName, value);
            else ((Microsoft.Data.Sqlite.SqliteParameterCollection)parameters).AddWithValue(parameterName, value);
        }

        // Only the file name is kept: SQLite refuses the SQL Server keywords (MultipleActiveResultSets, ...).
        private static string StandInConnectionString(string connectionString)
        {
            return $"Data Source={new SqlConnectionStringBuilder(connectionString).DataSource}";
        }
    }
}
