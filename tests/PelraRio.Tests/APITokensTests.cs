/*
 * Exercises API tokens and external applications through the running app's HTTP routes. Each test
 * logs in as admin, creates its own company and yards straight in the settings database with
 * NewCompany, and works on that company through the v2 routes. Some tests then check rows in the
 * database as well. A token is used by sending it in the X-API-TOKEN header to a v1 per-yard
 * route, which shows which yards it reaches. Every test builds its own company because the fixture
 * and its databases are shared across the class, and list totals are counted per company.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Tests;

/// <summary>A company's API tokens, the yards they may use and its external applications.</summary>
public class APITokensTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// One instance is shared by every test in the class, so rows written by one test remain for
    /// the others.
    /// </summary>
    private readonly PelraRioApp _app;

    public APITokensTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// The AccountPermissions body for a grant; the tests read the number back as
    /// "defaultPermission".
    /// </summary>
    private static object Role(int permission) => new { PermissionName = "Integration", DefaultPermission = permission };

    /// <summary>A company other than the employees' company 1, with yards on the test yard database.</summary>
    private (int Company, int[] Yards) NewCompany(string name, int yards)
    {
        // NewCompany writes its rows directly rather than through the API.
        using var ctx = ContextBuilder.CreateIW8Context();
        var company = new IW8Companies { Name = name, RecordCreated = DateTime.UtcNow };
        // The company is attached through the navigation property, so one SaveChanges inserts it
        // together with its locations. RefNo runs from 1 to yards.
        var locations = Enumerable.Range(1, yards).Select(i => new IW8Locations
        {
            Company = company, Name = $"{name} {i}", RefNo = i, RecordCreated = DateTime.UtcNow, ConnString = $"Data Source={_app.YardDatabase}",
        }).ToList();
        // Every yard's ConnString names the same yard database file, so what a call can reach
        // depends only on the token's grants.
        ctx.IW8Locations.AddRange(locations);
        ctx.SaveChanges();
        // The ids are read after SaveChanges because they are generated on insert.
        return (company.Id, locations.Select(location => location.Id).ToArray());
    }

    /// <summary>
    /// A null expires sends no expiry, which reads back as a null "expires" value.
    /// </summary>
    private static async Task<string> IssueAsync(HttpClient admin, int company, object[] locations, DateTime? expires = null, string name = "Weighbridge feed")
    {
        var response = await admin.PostAsJsonAsync($"/api/telretia/v2/IW8Companies/{company}/APITokens", new { Name = name, ExpiresUTC = expires, IW8Locations = locations });
        // Asserting 201 here stops the test at a failed issue, before the token field is read.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await PelraRioApp.ReadAsync(response))["token"]!.ToString();
    }

    private async Task<HttpStatusCode> CallYardAsync(string token, int yard)
    {
        // This is a new client without the admin login, so only the token header identifies the
        // caller.
        var client = _app.CreateClient();
        client.DefaultRequestHeaders.Add("X-API-TOKEN", token);
        return (await client.GetAsync($"/api/telretia/v1/clientgroups/{yard}")).StatusCode;
    }

    [Fact]
    public async Task Tokens_are_issued_listed_read_expired_and_revoked()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Haulage", 1);
        var tokens = $"/api/telretia/v2/IW8Companies/{company}/APITokens";
        var token = await IssueAsync(admin, company, new object[] { new { IW8LocationID = yards[0], AccountPermissions = Role(15) } }, name: "FEED");
        // The second token has no yards and expires in 30 days; it gives the list and count checks
        // something to exclude or include.
        await IssueAsync(admin, company, new object[0], DateTime.UtcNow.AddDays(30), "Reports");

        var list = await PelraRioApp.ReadAsync(await admin.GetAsync($"{tokens}?name=feed"));
        // The filter "feed" matches the token named "FEED" and not "Reports", so name filtering
        // ignores case.
        Assert.Equal(token, Assert.Single(list["results"]!)["token"]!.ToString());
        var read = await PelraRioApp.ReadAsync(await admin.GetAsync($"{tokens}/{token}"));
        Assert.Equal(("FEED", company, yards[0]), (read["name"]!.ToString(), (int)read["company"]!["id"]!, (int)read["locations"]![0]!["id"]!));
        Assert.Equal(JTokenType.Null, read["expires"]!.Type);

        // Expiring FEED a minute in the past takes it out of the default list, leaving only
        // Reports (1). With showExpired both are counted (2).
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"{tokens}/{token}/Expire", new { ExpireUTC = DateTime.UtcNow.AddMinutes(-1) })).StatusCode);
        Assert.Equal(1, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync(tokens)))["metaData"]!["totalResults"]!);
        Assert.Equal(2, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync($"{tokens}?showExpired=true")))["metaData"]!["totalResults"]!);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"{tokens}/{token}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{tokens}/{token}")).StatusCode);
        // A second delete of the same token answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{tokens}/{token}")).StatusCode);
        using var ctx = ContextBuilder.CreateIW8Context();
        // Deleting the token also removes its location grant rows.
        Assert.False(ctx.IW8APITokenLocations.Any(location => location.Token == Guid.Parse(token)));
    }

    [Fact]
    public async Task A_token_is_issued_only_for_the_company_own_yards_and_a_future_expiry()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Quarry", 1);
        var (other, otherYards) = NewCompany("Token Other", 1);
        var tokens = $"/api/telretia/v2/IW8Companies/{company}/APITokens";

        // The three refusals are a past expiry, a yard of another company, and a yard id that does
        // not exist.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(tokens, new { Name = "Late", ExpiresUTC = DateTime.UtcNow.AddDays(-1), IW8Locations = new object[0] })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(tokens, new { Name = "Foreign", IW8Locations = new[] { new { IW8LocationID = otherYards[0] } } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(tokens, new { Name = "Nowhere", IW8Locations = new[] { new { IW8LocationID = 9999 } } })).StatusCode);

        // Another company's token is not found through this company's routes.
        var token = await IssueAsync(admin, company, new object[] { new { IW8LocationID = yards[0] } });
        // Asking through another company's route answers 404, not 403, for a token that exists.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/telretia/v2/IW8Companies/{other}/APITokens/{token}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"/api/telretia/v2/IW8Companies/{other}/APITokens/{token}/Expire", new { })).StatusCode);
    }

    [Fact]
    public async Task Token_locations_are_granted_read_changed_and_removed()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Sand", 3);
        var token = await IssueAsync(admin, company, new object[] { new { IW8LocationID = yards[0], AccountPermissions = Role(15) } });
        var locations = $"/api/telretia/v2/IW8Companies/{company}/APITokens/{token}/Locations";

        var granted = await admin.PostAsJsonAsync(locations, new { IW8LocationID = yards[1], AccountPermissions = Role(4) });
        // The first grant of a new yard answers 201, and the token then lists two locations.
        Assert.Equal(HttpStatusCode.Created, granted.StatusCode);
        Assert.Equal(2, (await PelraRioApp.ReadAsync(granted))["locations"]!.Count());
        // Posting an already granted yard with a new role answers 200, an update rather than a
        // second grant.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync(locations, new { IW8LocationID = yards[1], AccountPermissions = Role(6) })).StatusCode);
        // Yard 1 belongs to company 1, not to this company.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(locations, new { IW8LocationID = 1, AccountPermissions = Role(4) })).StatusCode);

        var list = await PelraRioApp.ReadAsync(await admin.GetAsync($"{locations}?pageSize=1&page=2"));
        // yards[1] was created and granted after yards[0], so page 2 of size 1 holds it out of 2
        // in total.
        Assert.Equal((2, yards[1]), ((int)list["metaData"]!["totalResults"]!, (int)list["results"]![0]!["id"]!));
        Assert.Equal(6, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync($"{locations}/{yards[1]}/Permissions")))["defaultPermission"]!);

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"{locations}/{yards[1]}", new { AccountPermissions = Role(0) })).StatusCode);
        Assert.Equal(0, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync($"{locations}/{yards[1]}/Permissions")))["defaultPermission"]!);
        // A body naming a different yard than the route is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"{locations}/{yards[1]}", new { IW8LocationID = yards[0], AccountPermissions = Role(0) })).StatusCode);
        // yards[2] has not been granted, and changing it answers 400 rather than 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"{locations}/{yards[2]}", new { AccountPermissions = Role(0) })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"{locations}/{yards[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{locations}/{yards[1]}/Permissions")).StatusCode);
        // After the delete, only the grant made at issue time remains.
        Assert.Equal(yards[0], (int)Assert.Single((await PelraRioApp.ReadAsync(await admin.GetAsync(locations)))["results"]!)["id"]!);

        // A yard granted without a role reads the default role.
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync(locations, new { IW8LocationID = yards[2] })).StatusCode);
        // This is the value for a grant posted without AccountPermissions.
        Assert.Equal(15, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync($"{locations}/{yards[2]}/Permissions")))["defaultPermission"]!);
    }

    [Fact]
    public async Task A_reader_of_the_company_does_not_change_a_token_s_yards()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Chalk", 2);
        var token = await IssueAsync(admin, company, new object[] { new { IW8LocationID = yards[0], AccountPermissions = Role(4) } });
        var locations = $"/api/telretia/v2/IW8Companies/{company}/APITokens/{token}/Locations";
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The reader gets DefaultPermission 4 and access to yards[0] only, with the settings
            // and location rows the login needs.
            ctx.IW8Users.Add(new IW8Users
            {
                Email = "reader@chalk.test", Password = "pw", IW8Permissions = "{\"PermissionName\":\"Reader\",\"DefaultPermission\":4}", RecordCreated = DateTime.UtcNow,
                UserSettings = new List<IW8UserSettings> { new() { RecordCreated = DateTime.UtcNow } },
                Locations = new List<IW8UserLocations> { new() { LocationId = yards[0], RecordCreated = DateTime.UtcNow } },
            });
            ctx.SaveChanges();
        }
        var reader = await _app.LoginAsync("reader@chalk.test", "pw");

        // The reader's role alone cannot change the token's grants; each write answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync(locations, new { IW8LocationID = yards[1], AccountPermissions = Role(15) })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PutAsJsonAsync($"{locations}/{yards[0]}", new { AccountPermissions = Role(15) })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.DeleteAsync($"{locations}/{yards[0]}")).StatusCode);
    }

    [Fact]
    public async Task A_token_reaches_its_granted_yards_with_their_role_and_no_other_yard()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Gravel", 4);
        // yards[2] is left ungranted, and yards[3] is granted without a role.
        var token = await IssueAsync(admin, company, new object[]
        {
            new { IW8LocationID = yards[0], AccountPermissions = Role(4) },
            new { IW8LocationID = yards[1], AccountPermissions = Role(2) },
            new { IW8LocationID = yards[3] },
        });

        Assert.Equal(HttpStatusCode.OK, await CallYardAsync(token, yards[0]));
        // Granted with 2, the yard is refused, while 4 at yards[0] passes. A grant alone does not
        // open the route; its role must allow the read.
        Assert.Equal(HttpStatusCode.Forbidden, await CallYardAsync(token, yards[1]));
        Assert.Equal(HttpStatusCode.Forbidden, await CallYardAsync(token, yards[2]));
        Assert.Equal(HttpStatusCode.OK, await CallYardAsync(token, yards[3]));
        // Yard 1 belongs to company 1 and is never granted to this token.
        Assert.Equal(HttpStatusCode.Forbidden, await CallYardAsync(token, 1));
        // An unknown token answers 401, while a known token at a yard it may not use answers 403.
        Assert.Equal(HttpStatusCode.Unauthorized, await CallYardAsync(Guid.NewGuid().ToString(), yards[0]));

        using var ctx = ContextBuilder.CreateIW8Context();
        // The calls above update the token's LastContact.
        Assert.True(ctx.IW8APITokens.Find(Guid.Parse(token))!.LastContact > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task Expired_and_revoked_tokens_are_refused()
    {
        var admin = await _app.LoginAsync();
        var (company, yards) = NewCompany("Token Clay", 1);
        var tokens = $"/api/telretia/v2/IW8Companies/{company}/APITokens";
        var grant = new object[] { new { IW8LocationID = yards[0], AccountPermissions = Role(15) } };

        var expired = await IssueAsync(admin, company, grant, DateTime.UtcNow.AddDays(1));
        // The token works until its expiry is moved into the past, after which it answers 401.
        Assert.Equal(HttpStatusCode.OK, await CallYardAsync(expired, yards[0]));
        await admin.PutAsJsonAsync($"{tokens}/{expired}/Expire", new { ExpireUTC = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal(HttpStatusCode.Unauthorized, await CallYardAsync(expired, yards[0]));

        var revoked = await IssueAsync(admin, company, grant);
        Assert.Equal(HttpStatusCode.OK, await CallYardAsync(revoked, yards[0]));
        await admin.DeleteAsync($"{tokens}/{revoked}");
        // A deleted token is refused in the same way as an expired one.
        Assert.Equal(HttpStatusCode.Unauthorized, await CallYardAsync(revoked, yards[0]));
    }

    [Fact]
    public async Task External_applications_are_listed_created_read_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        var (company, _) = NewCompany("Apps Ltd", 1);
        var apps = $"/api/telretia/v2/IW8Companies/{company}/ExternalApplications";
        // Copies of this anonymous object made with "with" change only the members named.
        var body = new { InstanceName = "ACCOUNTS", InstanceURI = "https://accounts.example", Username = "feed", Password = "secret", APIToken = "key" };

        var created = await admin.PostAsJsonAsync(apps, body);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await PelraRioApp.ReadAsync(created))["id"]!.ToString();
        // "Accounts" differs from "ACCOUNTS" only in case, and it is refused as a duplicate name
        // within the company.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(apps, body with { InstanceName = "Accounts" })).StatusCode);
        // A body without InstanceName is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(apps, new { InstanceURI = "https://nameless.example" })).StatusCode);
        await admin.PostAsJsonAsync(apps, body with { InstanceName = "HAULAGE", InstanceURI = "https://haulage.example" });

        // The search matches ACCOUNTS only, not HAULAGE.
        var found = await PelraRioApp.ReadAsync(await admin.GetAsync($"{apps}?search=accounts"));
        Assert.Equal(id, Assert.Single(found["results"]!)["id"]!.ToString());
        Assert.Equal(2, (int)(await PelraRioApp.ReadAsync(await admin.GetAsync(apps)))["metaData"]!["totalResults"]!);
        // A read returns the stored password as it was sent.
        Assert.Equal("secret", (await PelraRioApp.ReadAsync(await admin.GetAsync($"{apps}/{id}")))["password"]!.ToString());

        var updated = await admin.PutAsJsonAsync($"{apps}/{id}", body with { InstanceName = "Ledger", Password = "changed" });
        Assert.Equal("Ledger", (await PelraRioApp.ReadAsync(updated))["instanceName"]!.ToString());
        Assert.Equal("changed", (await PelraRioApp.ReadAsync(await admin.GetAsync($"{apps}/{id}")))["password"]!.ToString());
        // The application exists but is not found under company 1's route.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/telretia/v2/IW8Companies/1/ExternalApplications/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"{apps}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{apps}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Executing_an_external_application_answers_that_none_is_configured()
    {
        var admin = await _app.LoginAsync();
        var apps = "/api/telretia/v2/IW8Companies/1/ExternalApplications";
        // This one is created under company 1 itself, with only a name.
        var id = (await PelraRioApp.ReadAsync(await admin.PostAsJsonAsync(apps, new { InstanceName = "Telematics" })))["id"]!.ToString();

        var executed = await admin.PostAsJsonAsync($"{apps}/{id}/Execute", new { MethodName = "GetDrivers", MethodArguments = new object[0] });
        Assert.Equal(HttpStatusCode.InternalServerError, executed.StatusCode);
        using var ctx = ContextBuilder.CreateIW8Context();
        // Single expects exactly one logged call ending in /Execute, and this test is the only one
        // in the class that calls Execute.
        Assert.Contains("not yet configured", ctx.IW8APIErrorLogs.Where(log => log.RequestURI.EndsWith("/Execute")).Select(log => log.ResponseBody).Single());
        // An unknown application id answers 404 rather than 500.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{apps}/{Guid.NewGuid()}/Execute", new { MethodName = "GetDrivers" })).StatusCode);
    }
}
