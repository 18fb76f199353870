/*
 * Checks the data layer against the test databases. A yard context is built in two ways, and each
 * must report the application database version stored in AppSettings, with a unit conversion then
 * run on that context. The second test seeds an API error log row, makes one unauthorised HTTP
 * request, and then opens a fresh context to see what that request wrote.
 */
using System.Net;
using PelraRio.Common.Utilities;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Tests;

/// <summary>The program's own contexts and raw SQL on the stand-in databases.</summary>
public class DatabaseTests : IClassFixture<PelraRioApp>
{
    private readonly PelraRioApp _app;

    public DatabaseTests(PelraRioApp app) => _app = app;

    [Fact]
    public void Yard_contexts_read_the_version_from_AppSettings_and_the_units_lookup_runs()
    {
        using var built = ContextBuilder.CreateW8Context(1);
        Assert.Equal("6.22.08", built.DbVersion);
        // The test expects "6.22.08" to become 622080, so each dotted part feeds the numeric form.
        Assert.Equal(622080, built.NumericDbVersion);

        using var fromAccess = new DBAccess().GetContext(1);
        Assert.Equal("6.22.08", fromAccess.DbVersion);

        var conversions = new TelretiaConversions(fromAccess);
        var tonne = fromAccess.Units.Single(unit => unit.Symbol == "t");
        // 2000 in the default measure unit comes back as 2 for the "t" unit.
        Assert.Equal(2m, conversions.WeightFromDefaultMU(2000m, tonne));
    }

    [Fact]
    public async Task Error_responses_are_logged_and_entries_older_than_fifteen_days_purged()
    {
        var old = Guid.NewGuid();
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The row is twenty days old, so it falls past the fifteen-day purge age. The later
            // Find returning null shows that the purge ran during the request.
            ctx.IW8APIErrorLogs.Add(new IW8APIErrorLog { ID = old, RecordCreated = DateTime.Now.AddDays(-20), RequestMethod = "GET", ResponseCode = 500 });
            ctx.SaveChanges();
        }

        var response = await _app.CreateClient().GetAsync("/api/telretia/v2/Session/Verify?probe=1");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);

        using var check = ContextBuilder.CreateIW8Context();
        Assert.Null(check.IW8APIErrorLogs.Find(old));
        var logged = check.IW8APIErrorLogs.Single(log => log.RequestURI == "/api/telretia/v2/Session/Verify?probe=1");
        Assert.Equal(401, logged.ResponseCode);
    }
}
