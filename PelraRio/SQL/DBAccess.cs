/*
 * Builds Entity Framework contexts and raw ADO.NET access for a settings database and for
 * per-location weighing-system databases. A settings context, created on first use, maps a
 * location id to its stored connection string. GetContext then uses that string to build a
 * WeighingSystemContext with a database version string, which is fixed for some ids and otherwise
 * read from the target database's AppSettings table. The instance methods that use the connection
 * field open it and close it around each single command, so it is closed again between calls even
 * when a command throws. ExecuteSQLFromFile runs a script file batch by batch on a connection that
 * it opens if needed and leaves open.
 */
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace PelraRio.SQL
{
    public class DBAccess
    {
        /// <summary>
        /// This is static and public, so one assignment changes the settings database for every
        /// instance and for ContextBuilder.
        /// </summary>
        public static string IW8ConnectionString = "Data Source=203.0.113.10;Initial Catalog=iW8SettingsSecurity;Persist Security Info=True;User ID=api_user;Password=<password>";
        /// <summary>
        /// None of the constructors set this, so it must be assigned before Open, Close or any
        /// Execute method is called.
        /// </summary>
        public SqlConnection connection;

        /// <summary>
        /// Built on first use by iW8Ctx or ConnectionString, unless the constructor that takes a
        /// context supplies one; the instance then keeps the same context for its lifetime.
        /// </summary>
        private iW8SettingsSecurityContext? m_IW8Ctx;
        public iW8SettingsSecurityContext iW8Ctx
        {
            get
            {
                if (m_IW8Ctx is null)
                {
                    InitializeIW8Context();
                }

                return m_IW8Ctx!;
            }
        }

        // This property variable is a compact list of the EU yard ids.  I've defined it here so that it only needs to 
        // be defined once.  The right way to handle this is to add a field within the iW8Location table that can be easily
        // read when a context is created, but there isn't a good reason to bother with that now.  That would be a better route
        // if we were to add more AMEA sites in there.
        private readonly int[] _euLocationIds = { 2245 };

        public DBAccess()
        {

        }

        public DBAccess(iW8SettingsSecurityContext iw8Ctx)
        {
            m_IW8Ctx = iw8Ctx;
        }

        public DBAccess(int companyID, int departmentID)
        {

        }


        /// <summary>
        /// Reads IW8ConnectionString as it stands at the moment of the call, so a later change to
        /// that field does not affect a context already built.
        /// </summary>
        private void InitializeIW8Context()
        {
            var builder = new DbContextOptionsBuilder<iW8SettingsSecurityContext>();
            builder.UseDatabase(IW8ConnectionString);
            m_IW8Ctx = new iW8SettingsSecurityContext(builder.Options);
        }

        public string ConnectionString(int locationID)
        {
            if (m_IW8Ctx is null)
            {
                InitializeIW8Context();
            }

            // Find returns an entity the context already tracks without running a query. An
            // unknown id yields null, which is returned as is; the ! only silences the compiler
            // warning.
            IW8Locations? location = m_IW8Ctx!.IW8Locations.Find(locationID);
            return location?.ConnString!;
        }

        /// <summary>
        /// Runs the same lookup as ContextBuilder.GetW8DbVersion. When no row matches, the version
        /// is 6.13.00. A missing AppSettings table or a failed connection throws.
        /// </summary>
        public string GetDbVersion(string connString)
        {
            var dbVersion = string.Empty;
            using (DbConnection conn = DatabaseProvider.CreateConnection(connString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT [Value] FROM [AppSettings] WHERE [Name] = 'AppDBVersion'";
                    using var dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        dr.Read();
                        // If several rows match, only the first row's value is used; a NULL value
                        // becomes an empty string.
                        dbVersion = dr[0].ToString()!;
                    }
                    else
                    {
                        dbVersion = "6.13.00";
                    }
                }
            }
            return dbVersion;
        }

        public WeighingSystemContext GetContext(int yardId)
        {
            // For an unknown yardId, ConnectionString returns null, and that null is passed on as
            // the connection string.
            return GetContext(yardId, ConnectionString(yardId));
        }

        public WeighingSystemContext GetContext(IW8Locations location)
        {
            return GetContext(location.Id, location.ConnString!);
        }

        public WeighingSystemContext GetContext(int yardId, string connectionString)
        {
            try
            {
                var builder = new DbContextOptionsBuilder<WeighingSystemContext>();
                builder.UseDatabase(connectionString);

                // These ids get a hard-coded version without querying their database. For example,
                // 2080 falls in 2075–2088 and gets 6.14.00, while 2089 matches no branch and goes
                // to GetDbVersion.
                if (_euLocationIds.Contains(yardId))
                {
                    return new WeighingSystemContext(builder.Options, "6.20.00", yardId);
                } else if ((yardId >= 2075 && yardId <= 2088) || (yardId == 2207)) {
                    return new WeighingSystemContext(builder.Options, "6.14.00", yardId);
                }else if (yardId == 2222 || yardId == 2232) 
                {
                    return new WeighingSystemContext(builder.Options, "6.20.00", yardId);
                } else
                {
                    // This branch queries the target database, so a connection failure here is
                    // rethrown below with the yard id in the message.
                    return new WeighingSystemContext(builder.Options, GetDbVersion(connectionString), yardId);
                }
            }
            catch (Exception ex)
            {
                // The caught exception is kept as InnerException, while the thrown type is plain
                // Exception.
                throw new Exception($"Failed to establish a connection to the target database for the location {yardId}", ex);
            }
        }

        /// <summary>
        /// Returns false only if Open finishes without throwing but the state isn't Open; a failure
        /// to connect throws instead.
        /// </summary>
        public bool Open()
        {
            connection.Open();
            if (connection.State == System.Data.ConnectionState.Open)
                return true;

            return false;
        }

        public bool Close()
        {
            connection.Close();
            if (connection.State == System.Data.ConnectionState.Closed)
                return true;

            return false;
        }

        /// <summary>
        /// Execute an command without a return value
        /// </summary>
        /// <param name="cmd"></param>
        public void ExecuteCommand(SqlCommand cmd)
        {
            try
            {
                // SqlConnection.Open throws on a connection that is already open, so callers must
                // not call Open before this method.
                connection.Open();
                cmd.Connection = connection;
                // Any exception is passed on to the caller once the connection is closed.
                cmd.ExecuteScalar();
            }
            finally
            {
                connection.Close();
            }

        }

        /// <summary>
        /// Execute a SQL statement with a single-value return
        /// </summary>
        /// <param name="queryText"></param>
        public string ExecuteSQLReturnResult(string queryText)
        {
            object result = null;

            try
            {
                connection.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connection;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = queryText;
                // A null result comes back as string.Empty; a failed query throws to the caller.
                result = cmd.ExecuteScalar();
            }
            finally
            {
                connection.Close();
            }

            // Convert.ToString also turns a DBNull result into an empty string, so a NULL value
            // and an empty result look the same to the caller.
            if (result != null)
                return Convert.ToString(result);
            else
                return string.Empty;
        }

        public DataTable ExtecuteSQLReturnTable(string queryText)
        {
            DataTable resultTable = new DataTable();

            try
            {
                connection.Open();
                SqlCommand cmd = new SqlCommand();
                SqlDataAdapter adapter = new SqlDataAdapter();
                // Fill leaves the connection in the state it found it, so the connection opened
                // above stays open until the finally block closes it.
                adapter.SelectCommand = cmd;
                cmd.Connection = connection;
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = queryText;
                // On failure the error is passed on to the caller once the connection is closed.
                adapter.Fill(resultTable);
                adapter.Dispose();
            }
            finally
            {
                connection.Close();
            }

            // If the query returns several result sets, only the first one fills this table.
            return resultTable;
        }

        public bool ExecuteSQLFromFile(string filePath, WeighingSystemContext ctx)
        {
            // Runs on the context's own connection, which is opened if it is closed and is left
            // open afterwards.
            return ExecuteSQLFromFile(filePath, ctx.Database.GetDbConnection());
        }

        public static bool ExecuteSQLFromFile(string filePath, DbConnection dbConn)
        {
            string query = string.Empty;
            // The script path is taken relative to the folder of the entry assembly's file, found
            // through its CodeBase URI.
            var baseDirInfo = new System.IO.FileInfo(new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).AbsolutePath);
            var appDirectory = baseDirInfo.Directory;
            try
            {
                // AbsolutePath keeps URI escapes such as %20 for a space, and UrlDecode removes
                // them before the path is combined.
                query = System.IO.File.ReadAllText(Path.Combine(System.Web.HttpUtility.UrlDecode(appDirectory.FullName), filePath));
            }
            catch
            {
                // Only a failure to read the file returns false; errors from opening the
                // connection or running a batch are passed on to the caller.
                return false;
            }

            // Splits only on lines holding nothing but the "GO" batch separator. Blank pieces are
            // skipped.
            var commandList = Regex.Split(query, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(c => !string.IsNullOrWhiteSpace(c)).ToList();

            if (dbConn.State != ConnectionState.Open)
            {
                dbConn.Open();
            }

            // Batches run in file order, each as its own command with no transaction set, so a
            // failing batch throws and leaves the earlier batches applied.
            foreach (var commandFromScript in commandList)
            {
                using (var command = dbConn.CreateCommand())
                {
                    command.CommandText = commandFromScript;
                    command.ExecuteNonQuery();
                }
            }

            return true;
        }

        public string GetJSON(string queryText)
        {
            return string.Empty;
        }

    }
}
