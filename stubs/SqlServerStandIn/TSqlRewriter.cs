// Stand-in for SQL Server, used where SQL Server can't run: rewrites the few T-SQL forms that the
// program's own SQL uses into SQLite. Text inside string literals, "quoted" names and comments is left alone.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

internal static class TSqlRewriter
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Regex CreateFunction = new(
        @"^\s*CREATE\s+(?:OR\s+ALTER\s+)?FUNCTION\s+(?:\[?dbo\]?\s*\.\s*)?\[?(\w+)\]?\s*\(([^()]*(?:\([^()]*\)[^()]*)*)\)" +
        @"\s*RETURNS\s+\w+(?:\s*\([^()]*\))?\s*(?:WITH\s+\w+\s*)?AS\s+BEGIN\s+RETURN\b(.*)\bEND\s*;?\s*$",
        Options | RegexOptions.Singleline);
    private static readonly Regex IdentityInsert = new(@"\bSET\s+IDENTITY_INSERT\s+[^;]*?\s(?:ON|OFF)\b\s*;?", Options);
    private static readonly Regex Declare = new(@"\bDECLARE\s+@(\w+)\s+\w+(?:\s*\([^()]*\))?\s*=\s*", Options);
    private static readonly Regex Dbo = new(@"(?:\[dbo\]|\bdbo)\s*\.\s*(?=[\[\w])", Options);
    private static readonly Regex Unicode = new(@"(?<![\w'])N'", Options);
    private static readonly Regex IsNull = new(@"\bISNULL\s*\(", Options);
    private static readonly Regex NewId = new(@"\bNEWID\s*\(\s*\)", Options);
    private static readonly Regex GetUtcDate = new(@"\bGETUTCDATE\s*\(\s*\)", Options);
    private static readonly Regex GetDate = new(@"\bGETDATE\s*\(\s*\)", Options);
    private static readonly Regex SysObjects = new(@"(?:\[sys\]|\bsys)\s*\.\s*(?:\[objects\]|objects\b)", Options);
    private static readonly Regex MaxLength = new(@"\b(n?varchar|varbinary)\s*\(\s*max\s*\)", Options);
    private static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", Options);

    private const string RandomGuid =
        "upper(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))";

    public static string Rewrite(string sql, StandInConnection? connection)
    {
        var function = CreateFunction.Match(Mask(sql));
        if (function.Success)
            return StoreFunction(sql, function, connection);

        sql = Replace(sql, IdentityInsert, _ => "");
        sql = InlineDeclares(sql);
        sql = Replace(sql, Dbo, _ => "");
        sql = Replace(sql, Unicode, _ => "'");
        sql = Replace(sql, IsNull, _ => "IFNULL(");
        sql = Replace(sql, NewId, _ => RandomGuid);
        sql = Replace(sql, GetUtcDate, _ => "datetime('now')");
        // SQLite's datetime gives text such as '2000-01-02 03:04:05' with no fraction of a second,
        // while SQL Server's GETDATE returns a datetime value.
        sql = Replace(sql, GetDate, _ => "datetime('now', 'localtime')");
        sql = Replace(sql, SysObjects, _ => SysObjectsTable(connection));
        sql = Replace(sql, MaxLength, m => m.Groups[1].Value);
        sql = TopToLimit(sql);
        return string.IsNullOrWhiteSpace(sql) ? "SELECT 0 WHERE 0" : sql;
    }

    // CREATE FUNCTION dbo.X(@a T, ...) RETURNS T AS BEGIN RETURN (...) END: kept in the file as ("X", "a T,...", "(...)"), registered now.
    private static string StoreFunction(string sql, Match match, StandInConnection? connection)
    {
        var name = match.Groups[1].Value;
        var parameters = string.Join(",", Regex.Matches(match.Groups[2].Value, @"@(\w+)\s+(\w+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));
        var body = sql.Substring(match.Groups[3].Index, match.Groups[3].Length).Trim().TrimEnd(';').Trim();
        connection?.Register(name, parameters, body);
        return $"CREATE TABLE IF NOT EXISTS {StandInConnection.FunctionTable} (Name TEXT PRIMARY KEY COLLATE NOCASE, Params TEXT NOT NULL, Body TEXT NOT NULL); " +
               $"INSERT OR REPLACE INTO {StandInConnection.FunctionTable} (Name, Params, Body) VALUES ({Quote(name)}, {Quote(parameters)}, {Quote(body)});";
    }

    // sys.objects becomes a table of the functions stored through the stand-in (type 'FN').
    private static string SysObjectsTable(StandInConnection? connection)
    {
        var names = connection?.LoadFunctions() ?? Array.Empty<string>();
        return names.Count == 0
            ? "(SELECT NULL AS name, NULL AS type WHERE 0)"
            : "(" + string.Join(" UNION ALL ", names.Select(n => $"SELECT {Quote(n)} AS name, 'FN' AS type")) + ")";
    }

    // DECLARE @v TYPE = (expr); ... @v ...  ->  ... ((expr)) ...
    private static string InlineDeclares(string sql)
    {
        for (var match = Declare.Match(Mask(sql)); match.Success; match = Declare.Match(Mask(sql)))
        {
            var start = match.Index + match.Length;
            var end = EndOfClause(Mask(sql), start);
            var value = sql[start..end].Trim();
            var next = end < sql.Length && sql[end] == ';' ? end + 1 : end;
            sql = sql[..match.Index] + sql[next..];
            // Unlike a SQL Server variable, which is set once, the expression is copied into every
            // use and evaluated again at each one, so a NEWID() in it gives a different value at
            // each use.
            sql = Replace(sql, new Regex("@" + Regex.Escape(match.Groups[1].Value) + @"(?!\w)", Options), _ => "(" + value + ")");
        }
        return sql;
    }

    // SELECT TOP(n) ... -> SELECT ... LIMIT n, at the end of that select (before the ')' that closes a subquery).
    private static string TopToLimit(string sql)
    {
        for (var match = Top.Match(Mask(sql)); match.Success; match = Top.Match(Mask(sql)))
        {
            var count = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            var start = match.Index + match.Length;
            var end = EndOfClause(Mask(sql), start);
            var distinct = match.Groups[1].Success ? " DISTINCT" : "";
            sql = sql[..match.Index] + "SELECT" + distinct + " " + sql[start..end].TrimEnd() + " LIMIT " + count + sql[end..];
        }
        return sql;
    }

    // The index of the ';' or unmatched ')' that ends the clause starting at start, or the text's length.
    private static int EndOfClause(string mask, int start)
    {
        var depth = 0;
        for (var i = start; i < mask.Length; i++)
        {
            if (mask[i] == '(') depth++;
            else if (mask[i] == ')' && depth-- == 0) return i;
            else if (mask[i] == ';' && depth == 0) return i;
        }
        return mask.Length;
    }

    // Runs the pattern on the masked text and replaces the matched spans of the real text.
    private static string Replace(string sql, Regex pattern, Func<Match, string> replacement)
    {
        var result = new StringBuilder();
        var last = 0;
        foreach (Match match in pattern.Matches(Mask(sql)))
        {
            result.Append(sql, last, match.Index - last).Append(replacement(match));
            last = match.Index + match.Length;
        }
        return result.Append(sql, last, sql.Length - last).ToString();
    }

    // The text with the inside of '...' and "..." and all comments blanked, same length and positions.
    private static string Mask(string sql)
    {
        var mask = sql.ToCharArray();
        for (var i = 0; i < mask.Length; i++)
        {
            var c = mask[i];
            var next = i + 1 < mask.Length ? mask[i + 1] : '\0';
            if (c is '\'' or '"')
            {
                for (i++; i < mask.Length && mask[i] != c; i++) mask[i] = ' ';
            }
            else if (c == '-' && next == '-')
            {
                for (; i < mask.Length && mask[i] != '\n'; i++) mask[i] = ' ';
            }
            else if (c == '/' && next == '*')
            {
                var close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                var stop = close < 0 ? mask.Length : close + 2;
                for (; i < stop; i++) mask[i] = ' ';
                i--;
            }
        }
        return new string(mask);
    }

    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
}
