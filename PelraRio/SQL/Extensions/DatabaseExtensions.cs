/*
 * Extension methods on an EF Core DatabaseFacade that send raw SQL text over the context's own
 * DbConnection: non-queries, single scalars, first-column lists, script files split on GO lines,
 * and existence checks for stored procedures and scalar functions. Each executor opens the
 * connection when it is not open and leaves it open afterwards. The file runners send every batch
 * through ExecuteSqlCommandAsync, and the existence checks count matches in sys.objects through
 * ExecuteScalar or ExecuteScalarAsync.
 */
using System.Data.Common;
using System.Text.RegularExpressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace PelraRio.SQL.Extensions
{
    public static class DatabaseExtensions
    {
        public static async Task<int> ExecuteSqlCommandAsync(this DatabaseFacade database, string sqlCommand, DbTransaction transaction = null)
        {
            int result = 0;
            // Because the context's connection is reused, an optional transaction must belong to
            // that same connection, or ADO.NET rejects the command.
            DbConnection connection = database.GetDbConnection();

            // The open is synchronous even in this async method; a connection that is already
            // open, for example inside a transaction, is used as it is.
            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sqlCommand;
                cmd.Transaction = transaction;
                result = await cmd.ExecuteNonQueryAsync();
            }

            return result;
        }

        public static async Task<T> ExecuteScalarAsync<T>(this DatabaseFacade database, string sqlCommand, DbTransaction transaction = null)
        {
            object result = null;
            DbConnection connection = database.GetDbConnection();

            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sqlCommand;
                cmd.Transaction = transaction;
                result = await cmd.ExecuteScalarAsync();
            }

            // ChangeType lets T differ from the provider type, so a bigint 5 read with T=int gives
            // 5; DBNull from a NULL value cannot convert to a value type and throws.
            return (T)Convert.ChangeType(result, typeof(T));
        }

        public static T ExecuteScalar<T>(this DatabaseFacade database, string sqlCommand, DbTransaction transaction = null)
        {
            // Result blocks the caller until the query ends, and any failure surfaces wrapped in
            // an AggregateException.
            return database.ExecuteScalarAsync<T>(sqlCommand, transaction).Result;
        }

        public static List<T> ExecuteScalarCollection<T>(this DatabaseFacade database, string sqlQuery, DbTransaction transaction = null)
        {
            List<T> result = new List<T>();
            DbConnection connection = database.GetDbConnection();

            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sqlQuery;
                cmd.Transaction = transaction;

                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Only the first column of each row is read and converted as in
                        // ExecuteScalarAsync; a query with no rows gives an empty list.
                        result.Add((T)Convert.ChangeType(rdr[0], typeof(T)));
                    }
                }
            }

            return result;
        }

        public static async Task<List<T>> ExecuteScalarCollectionAsync<T>(this DatabaseFacade database, string sqlQuery, DbTransaction transaction = null)
        {
            List<T> result = new List<T>();
            DbConnection connection = database.GetDbConnection();

            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sqlQuery;
                cmd.Transaction = transaction;

                using (DbDataReader rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        result.Add((T)Convert.ChangeType(rdr[0], typeof(T)));
                    }
                }
            }

            return result;
        }

        public static bool ExecuteFromFile(this DatabaseFacade database, string filePath)
        {
            string sqlToExec = string.Empty;

            try
            {
                // The path is resolved against AppContext.BaseDirectory, so it does not depend on
                // the folder the process was started from.
                sqlToExec = File.ReadAllText(AppContext.BaseDirectory + "/" + filePath);
            }
            catch
            {
                // A read failure such as a missing file returns false; errors while running the
                // batches are not caught and still throw.
                return false;
            }

            // Multiline lets ^ and $ match at each line, so a line holding only GO and spaces
            // separates batches: "A\nGO\nB" gives "A\n" and "\nB". The match is case-sensitive, so
            // a lower-case go does not split.
            string[] sqlCommands = Regex.Split(sqlToExec, @"^\s*GO\s*$", RegexOptions.Multiline);

            // Whitespace-only pieces, such as the text after a final GO, are skipped.
            foreach (string sqlCommand in sqlCommands.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray())
            {
                var task = database.ExecuteSqlCommandAsync(sqlCommand);
                // Batches run strictly in order; the first failure stops the loop, and the batches
                // before it stay applied.
                task.Wait();
            }

            return true;
        }

        public static async Task<bool> ExecuteFromFileAsync(this DatabaseFacade database, string filePath)
        {
            string sqlToExec = string.Empty;
            try
            {
                // Unlike ExecuteFromFile, this method resolves the path from the current working
                // directory.
                sqlToExec = File.ReadAllText(Directory.GetCurrentDirectory() + "/" + filePath);
            }
            catch
            {
                return false;
            }

            string[] sqlCommands = Regex.Split(sqlToExec, @"^\s*GO\s*$", RegexOptions.Multiline);

            foreach (string sqlCommand in sqlCommands.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray())
            {
                await database.ExecuteSqlCommandAsync(sqlCommand);
            }

            return true;
        }

        public static bool HasStoredProcedure(this DatabaseFacade database, string storedProcedure)
        {
            // P and FN are the sys.objects type codes for stored procedures and SQL scalar
            // functions.
            return HasSystemObjectBulk(database, new List<string> { storedProcedure }, "P");
        }

        public static async Task<bool> HasStoredProcedureAsync(this DatabaseFacade database, string storedProcedure)
        {
            return await HasSystemObjectBulkAsync(database, new List<string> { storedProcedure }, "P");
        }

        public static async Task<bool> HasScalarFunctionAsync(this DatabaseFacade database, string function)
        {
            return await HasSystemObjectBulkAsync(database, new List<string> { function }, "FN");
        }

        public static bool HasScalarFunction(this DatabaseFacade database, string function)
        {
            return HasSystemObjectBulk(database, new List<string> { function }, "FN");
        }

        public static async Task<bool> HasScalarFunctionsBulkAsync(this DatabaseFacade database, List<string> functions)
        {
            return await HasSystemObjectBulkAsync(database, functions, "FN");
        }

        private static bool HasSystemObjectBulk(DatabaseFacade database, List<string> objectNames, string objectType)
        {
            int scalarFunctionExists = 0;

            // Duplicates are dropped because the match count is compared with the list size: [A,
            // B, A] with both present gives 2 matches against 2 names, which is true, whereas
            // comparing against 3 names would give false.
            objectNames = objectNames.Distinct().ToList();

            // Single quotes in each name are doubled inside an N'...' literal. SUM counts the
            // objects of that type whose name is listed, and ISNULL turns the NULL of a SUM over
            // no rows into 0, so the int conversion works.
            scalarFunctionExists = database.ExecuteScalar<int>($"SELECT ISNULL(SUM(CASE WHEN [name] IN (N'{string.Join("',N'", objectNames.Select(n => n?.Replace("'", "''")))}') THEN 1 ELSE 0 END), 0) FROM sys.objects WHERE [type] = '{objectType}'");

            return scalarFunctionExists == objectNames.Count();
        }

        private static async Task<bool> HasSystemObjectBulkAsync(DatabaseFacade database, List<string> objectNames, string objectType)
        {
            int scalarFunctionExists = 0;

            objectNames = objectNames.Distinct().ToList();

            // Same query and rule as HasSystemObjectBulk, but awaited instead of blocking.
            scalarFunctionExists = await database.ExecuteScalarAsync<int>($"SELECT ISNULL(SUM(CASE WHEN [name] IN (N'{string.Join("',N'", objectNames.Select(n => n?.Replace("'", "''")))}') THEN 1 ELSE 0 END), 0) FROM sys.objects WHERE [type] = '{objectType}'");

            return scalarFunctionExists == objectNames.Count();
        }
    }
}
