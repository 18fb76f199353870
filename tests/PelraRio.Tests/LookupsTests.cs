/*
 * Checks the v1 read-only lookups of yard 1 against the running program. SeedYard writes two rows
 * into each looked-up table once, and an admin session then reads every route. Sessions of new
 * users, made by SessionAsync, test the refusals: a Checked route must answer 403 to a caller
 * without read permission, while a Filtered route answers 200 with an empty list. Both tests share
 * the fixture's databases, so the seed and the users one test adds are still there for the other.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>The v1 read-only lookups: GET {yardid}, one table of the yard, through the table permissions.</summary>
public class LookupsTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Created once for the class and shared by both tests, so the tests read and write the same
    /// settings and yard databases.
    /// </summary>
    private readonly PelraRioApp _app;

    public LookupsTests(PelraRioApp app) => _app = app;

    // Routes that check read permission on their table before reading it.
    private static readonly string[] Checked =
    {
        "telretia/v1/activites", "telretia/v1/appsettings", "telretia/v1/cards", "telretia/v1/cashdrawers",
        "telretia/v1/clientcontacts", "telretia/v1/clientgroups", "telretia/v1/producttypes", "telretia/v1/projecttypes",
        "telretia/v1/vehiclegroups", "telretia/v1/vehicletypes", "telretia/v1/vehicleweights",
        "scaleit/v1/creditlimits", "scaleit/v1/departments", "scaleit/v1/postcodes",
    };

    // Routes that only check the yard and leave the table permissions to the row filter.
    private static readonly string[] Filtered = { "telretia/v1/units", "scaleit/v1/productgroups" };

    /// <summary>
    /// Related groups, clients and lorries are attached through navigation properties, so the
    /// single SaveChanges stores them together with the rows that point at them.
    /// </summary>
    private static void SeedYard()
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        // Both tests call this and either may run first; an existing cash drawer means the seed is
        // already in, so a second call adds no duplicate rows.
        if (ctx.CashDrawer.Any())
            return;
        var now = DateTime.UtcNow;
        // Two passes give every lookup table at least the two rows the first test requires; i also
        // sets the names and numbers, e.g. pass 1 gives lorry AB1 a tare of 9000 + 1 = 9001.
        for (int i = 1; i <= 2; i++)
        {
            var group = new ClientGroups { RefNo = i, Name = $"Group {i}", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
            var vehicleGroup = new VehicleGroups { RefNo = i, Name = $"Fleet {i}", CompanyId = 1, RecordCreated = now, RecordEdited = now };
            var client = new Clients { RefNo = i, Name = $"Client {i}", CompanyId = 1, ClientGroup = group, RecordCreated = now, RecordEdited = now };
            var vehicle = new Vehicles { RefNo = i, RegNo = $"AB{i}", Name = $"Lorry {i}", CompanyId = 1, VehicleGroup = vehicleGroup, RecordCreated = now, RecordEdited = now };
            ctx.AddRange(
                new Activities { Type = 3, Presence = true, UserId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false },
                new Cards { RefNo = i, CompanyId = 1, DepartmentId = 1, RecordCreated = now, RecordEdited = now },
                new CashDrawer { RefNo = i, Name = $"Drawer {i}", RecordCreated = now, RecordEdited = now },
                new ClientContacts { Name = $"Contact {i}", Client = client, RecordCreated = now, RecordEdited = now },
                new ProductTypes { RefNo = i, Name = $"Type {i}", CompanyId = 1, RecordCreated = now, RecordEdited = now },
                new ProjectTypes { RefNo = i, Name = $"Project type {i}", RecordCreated = now, RecordEdited = now },
                new VehicleTypes { RefNo = i, Name = $"Tipper {i}", RecordCreated = now, RecordEdited = now },
                new VehicleWeights { Vehicle = vehicle, TareWeight = 9000 + i, TareDate = now, RecordCreated = now, RecordEdited = now },
                new CreditLimits { RefNo = i, Name = $"Limit {i}", CompanyId = 1, Limit = 1000 * i, RecordCreated = now, RecordEdited = now },
                new PostCodes { PostCode = $"000{i}", PostOffice = $"Town {i}", RecordCreated = now, RecordEdited = now },
                new ProductGroups { RefNo = i, Name = $"Aggregates {i}", CompanyId = 1, RecordCreated = now, RecordEdited = now });
        }
        // Added once, outside the loop, so that the refNo=2 query below finds exactly one
        // department.
        ctx.Departments.Add(new Departments { RefNo = 2, Name = "Gatehouse", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.SaveChanges();
    }

    [Fact]
    public async Task Every_lookup_lists_the_yards_rows()
    {
        SeedYard();
        var admin = await _app.LoginAsync();
        foreach (var route in Checked.Concat(Filtered))
        {
            var response = await admin.GetAsync($"/api/{route}/1");
            // On failure the message carries the route, status and body, so the failing route
            // names itself.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{route}: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            Assert.True(((JArray)await PelraRioApp.ReadAsync(response)).Count >= 2, route);
        }

        // The seeded activity stores only a type and a user id, yet the first row must read back
        // with the action text Signed In and the user name admin.
        var activity = (await PelraRioApp.ReadAsync(await admin.GetAsync("/api/telretia/v1/activites/1")))[0]!;
        Assert.Equal("Signed In", activity["action"]!.ToString());
        Assert.Equal("admin", activity["userName"]!.ToString());
        // Only the first lorry's tare, 9000 + 1 = 9001, may come back, and as a single row.
        var weights = await PelraRioApp.ReadAsync(await admin.GetAsync("/api/telretia/v1/vehicleweights/1?vehicleId=1"));
        Assert.Equal(9001m, (decimal)Assert.Single(weights)["tareWeight"]!);
        var departments = await PelraRioApp.ReadAsync(await admin.GetAsync("/api/scaleit/v1/departments/1?refNo=2"));
        Assert.Equal("Gatehouse", Assert.Single(departments)["name"]!.ToString());
    }

    [Fact]
    public async Task Caller_without_read_permission_is_refused_or_sees_no_rows()
    {
        SeedYard();
        // A new user whose only yard is yard 1, holding a role named No reading; every Checked
        // route must answer 403 to it.
        var writer = await SessionAsync("writer@yard.test", 1, "{\"PermissionName\":\"No reading\",\"DefaultPermission\":11}");
        foreach (var route in Checked)
            Assert.True((await writer.GetAsync($"/api/{route}/1")).StatusCode == HttpStatusCode.Forbidden, route);
        // Filtered routes still answer 200 to the same caller, but their body must parse as an
        // empty JSON array.
        foreach (var route in Filtered)
            Assert.Empty((JArray)await PelraRioApp.ReadAsync(await writer.GetAsync($"/api/{route}/1")));

        // No session at all, and a full role at another company's yard only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().GetAsync("/api/telretia/v1/cards/1")).StatusCode);
        // The other yard is created with a new company; its Id is generated, so it is read only
        // after SaveChanges.
        int otherYard;
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var location = new IW8Locations { Company = new IW8Companies { Name = "Other Ltd", RecordCreated = DateTime.UtcNow }, Name = "Other yard", RefNo = 9, RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.Add(location);
            ctx.SaveChanges();
            otherYard = location.Id;
        }
        // A null role gives the default full role, but only at the other yard, so a read of yard 1
        // must still be refused.
        var stranger = await SessionAsync("stranger@other.test", otherYard, null);
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("/api/scaleit/v1/creditlimits/1")).StatusCode);
    }

    /// <summary>A v2 session of a new user with one yard and that yard's role (null: the default, full role).</summary>
    private async Task<HttpClient> SessionAsync(string email, int yard, string? role)
    {
        // The user is saved first because its generated Id is needed for the user-location row.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var user = new IW8Users { Email = email, Password = "pw", CompanyId = 0, RecordCreated = DateTime.UtcNow };
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = yard, AccountPermissions = role, RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }
        var client = _app.CreateClient();
        // Logs in through the v2 Session endpoint and sends the returned sessionKey as a bearer
        // token on every later request from this client.
        var session = await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = email, Password = "pw" });
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");
        return client;
    }
}
