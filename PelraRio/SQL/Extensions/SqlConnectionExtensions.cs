/*
 * Extension methods on a System.Data.SqlClient SqlConnection that open it when needed and run
 * catalog queries or raw text: which stored procedures exist, whether a database user exists,
 * which procedures a user holds permissions on, plus scalar and non-query helpers. The bulk checks
 * bind the requested names as generated parameters through AddInParameters, collect the names the
 * server returns, and map each requested name to whether it came back. Nothing here closes the
 * connection.
 */
using Microsoft.EntityFrameworkCore;

namespace PelraRio.SQL.Extensions
{
    public static class SqlConnectionExtensions
    {
        public static async Task<Dictionary<string, bool>> BulkHasStoredProcedureAsync(this System.Data.SqlClient.SqlConnection self, params string[] storedProcedures)
        {
            if (self.State != System.Data.ConnectionState.Open)
                await self.OpenAsync();

            Dictionary<string, bool> recordsFound = new Dictionary<string, bool>();
            List<string> queryResults = new List<string>();
            using (System.Data.SqlClient.SqlCommand cmd = self.CreateCommand())
            {
                cmd.CommandText = "SELECT [name] "
                                + "FROM [sys].[objects] "
                                + "WHERE [type]='P' "
                                + "AND [name] IN (" + AddInParameters(cmd, "sp", storedProcedures) + ")";

                using (System.Data.SqlClient.SqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Only existing procedures come back; a requested name is marked false by
                        // being absent from this list.
                        queryResults.Add(reader[0].ToString());
                    }
                }
            }

            foreach (string sp in storedProcedures)
            {
                // Passing a name twice makes Dictionary.Add throw ArgumentException, and a null
                // name throws ArgumentNullException. Contains compares exactly, so a name is true
                // only when it is spelled as the server returns it.
                recordsFound.Add(sp, queryResults.Contains(sp));
            }

            return recordsFound;
        }

        public static async Task<bool> HasSQLUserAsync(this System.Data.SqlClient.SqlConnection self, string userName)
        {
            if (self.State != System.Data.ConnectionState.Open)
                await self.OpenAsync();

            bool result = false;

            using (System.Data.SqlClient.SqlCommand cmd = self.CreateCommand())
            {
                cmd.CommandText = "SELECT (CASE WHEN EXISTS(SELECT * FROM sys.database_principals WHERE name = @userName) THEN 1 ELSE 0 END) AS UserExists";
                // Null is sent as an empty string because a parameter whose Value is null, rather
                // than DBNull, counts as not supplied.
                cmd.Parameters.AddWithValue("@userName", userName ?? string.Empty);
                // The CASE always returns one row holding 1 or 0.
                result = Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
            }

            return result;
        }

        public static async Task<Dictionary<string, bool>> BulkUserCanExecuteSP(this System.Data.SqlClient.SqlConnection self, string userName, params string[] storedProceedures)
        {
            if (self.State != System.Data.ConnectionState.Open)
                await self.OpenAsync();

            Dictionary<string, bool> recordsFound = new Dictionary<string, bool>();
            List<string> queryResults = new List<string>();
            using (System.Data.SqlClient.SqlCommand cmd = self.CreateCommand())
            {
                // Reads the older syspermissions, sysobjects and sysusers views: a procedure name
                // is returned when the user appears as grantee on any permission row for it,
                // whatever that permission is.
                cmd.CommandText = "SELECT [so].[name] " +
                                  "FROM [syspermissions] AS [sp] " +
                                  "INNER JOIN [sysobjects] AS [so] ON [sp].[id] = [so].[id] " +
                                  "INNER JOIN [sysusers] AS [su] ON [sp].[grantee] = [su].[uid] " +
                                  "WHERE [so].[name] IN (" + AddInParameters(cmd, "sp", storedProceedures) + ") " +
                                  "AND [su].[name] = @userName";
                // @userName cannot clash with the @sp0, @sp1 ... names used by the IN list.
                cmd.Parameters.AddWithValue("@userName", userName ?? string.Empty);

                using (System.Data.SqlClient.SqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        queryResults.Add(reader[0].ToString());
                    }
                }
            }

            foreach (string sp in storedProceedures)
            {
                // As in BulkHasStoredProcedureAsync, a repeated or null procedure name makes Add
                // throw.
                recordsFound.Add(sp, queryResults.Contains(sp));
            }

            return recordsFound;
        }

        public static async Task<T> ExecuteScalar<T>(this System.Data.SqlClient.SqlConnection self, string query)
        {
            if (self.State != System.Data.ConnectionState.Open)
                await self.OpenAsync();

            object result = null;
            using (System.Data.SqlClient.SqlCommand cmd = self.CreateCommand())
            {
                cmd.CommandText = query;
                result = await cmd.ExecuteScalarAsync();
            }

            // This is an unboxing cast, not a conversion: a SQL int arrives as Int32, so T=int
            // works and T=long throws InvalidCastException.
            return (T)result;
        }

        public static async Task<int> ExecuteCommandAsync(this System.Data.SqlClient.SqlConnection self, string query)
        {
            if (self.State != System.Data.ConnectionState.Open)
                await self.OpenAsync();

            int result = 0;
            using (System.Data.SqlClient.SqlCommand cmd = self.CreateCommand())
            {
                cmd.CommandText = query;
                result = await cmd.ExecuteNonQueryAsync();
            }

            return result;
        }

        private static string AddInParameters(System.Data.SqlClient.SqlCommand cmd, string prefix, string[] values)
        {
            // IN () is a syntax error in SQL Server, so an empty or null array yields a single ''
            // literal instead.
            if (values == null || values.Length == 0)
                return "''";

            List<string> parameterNames = new List<string>();
            for (int i = 0; i < values.Length; i++)
            {
                // Prefix sp with three values gives @sp0, @sp1 and @sp2, returned as "@sp0, @sp1,
                // @sp2"; null values are sent as empty strings.
                string parameterName = "@" + prefix + i;
                cmd.Parameters.AddWithValue(parameterName, values[i] ?? string.Empty);
                parameterNames.Add(parameterName);
            }

            return string.Join(", ", parameterNames);
        }
    }
}
