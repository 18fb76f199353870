// Stand-in for SQL Server, used where SQL Server can't run: a SQLite connection whose commands run the
// program's T-SQL (rewritten by TSqlRewriter) and whose scalar functions live in the database file.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A SQLite connection (<c>Data Source=path.db</c>) that accepts the T-SQL forms the program uses.</summary>
public class StandInConnection : SqliteConnection
{
    internal const string FunctionTable = "__StandInFunctions";

    private static readonly Regex RealTypes = new(@"^(DECIMAL|NUMERIC|FLOAT|REAL|MONEY|SMALLMONEY)\b", RegexOptions.IgnoreCase);

    private readonly Dictionary<string, string> _functions = new(StringComparer.OrdinalIgnoreCase);

    public StandInConnection(string connectionString) : base(connectionString)
        => CreateFunction("ISNUMERIC", (object? value) => IsNumeric(value) ? 1 : 0, isDeterministic: true);

    public override SqliteCommand CreateCommand()
        => new StandInCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };

    public override void Open()
    {
        base.Open();
        LoadFunctions();
    }

    /// <summary>Registers every function stored in the file (those made by other connections too) and returns all names.</summary>
    internal IReadOnlyCollection<string> LoadFunctions()
    {
        using var command = new SqliteCommand(
            $"SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = '{FunctionTable}'", this, Transaction);
        if (Convert.ToInt64(command.ExecuteScalar()) > 0)
        {
            command.CommandText = $"SELECT Name, Params, Body FROM {FunctionTable}";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                Register(reader.GetString(0), reader.GetString(1), reader.GetString(2));
        }
        return _functions.Keys;
    }

    /// <summary>Makes <paramref name="name"/>(args) run <c>SELECT body</c> on this connection with the arguments bound.</summary>
    /// <param name="parameters">"Name TYPE" pairs separated by commas, as declared.</param>
    internal void Register(string name, string parameters, string body)
    {
        if (_functions.TryGetValue(name, out var known) && known == parameters + "\n" + body)
            return;
        _functions[name] = parameters + "\n" + body;

        var declared = parameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split(' ', 2)).Select(p => (Name: p[0], Real: p.Length > 1 && RealTypes.IsMatch(p[1]))).ToArray();
        // T-SQL variable names are case-insensitive, SQLite parameter names are not.
        var sql = "SELECT " + Regex.Replace(body, @"@(\w+)",
            m => declared.FirstOrDefault(p => p.Name.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Name is { } n ? "@" + n : m.Value);

        CreateFunction(name, (object?[] args) =>
        {
            using var command = CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < declared.Length; i++)
            {
                var value = i < args.Length ? args[i] : null;
                // A DECIMAL parameter keeps its fraction in arithmetic, as on SQL Server.
                if (declared[i].Real && value is long whole)
                    value = (double)whole;
                command.Parameters.AddWithValue("@" + declared[i].Name, value ?? DBNull.Value);
            }
            var result = command.ExecuteScalar();
            return result is DBNull ? null : result;
        });
    }

    private static bool IsNumeric(object? value) => value switch
    {
        long or double => true,
        string text => double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _),
        _ => false,
    };
}

/// <summary>A SQLite command that rewrites its T-SQL into SQLite just before it runs.</summary>
public class StandInCommand : SqliteCommand
{
    // ExecuteNonQuery, ExecuteScalar and the async forms all end up here.
    public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
    {
        var sql = TSqlRewriter.Rewrite(CommandText, Connection as StandInConnection);
        if (sql != CommandText)
            CommandText = sql;
        return base.ExecuteReader(behavior);
    }
}
