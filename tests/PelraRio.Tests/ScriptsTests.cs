/*
 * Tests two script APIs: the keyed api/script endpoints, and the v2 Scripts endpoints, whose keys
 * are built from a company, location and user scope. The keyed tests check that anonymous calls
 * get Unauthorized, then create, replace, read and soft-delete scripts by key. The v2 tests post
 * through PostV2Async, which checks the status, and seed outside users with CustomerUserAsync,
 * which adds a new company, location and user to the settings database and opens a bearer session
 * for them. Admin, customer-owner and clerk clients can then be driven side by side to show which
 * scopes each may read, create, change or delete.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Tests;

/// <summary>UI scripts: api/script by key and the scoped "adv" scripts of v2.</summary>
public class ScriptsTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Unlike the other v2 routes in these tests there is no location segment; the scope goes in
    /// the body or query string.
    /// </summary>
    private const string V2 = "/api/Telretia/V2/Scripts";
    private readonly PelraRioApp _app;

    public ScriptsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// StringContent defaults to text/plain with a utf-8 charset; the header is replaced with a
    /// bare text/plain media type.
    /// </summary>
    private static StringContent PlainText(string body)
    {
        var content = new StringContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        return content;
    }

    [Fact]
    public async Task Login_script_key_is_fetched_and_unknown_keys_give_404()
    {
        // The login response is an array, and its first element carries the key of that user's
        // script.
        var login = await _app.CreateClient().PostAsJsonAsync("/api/login", new { Username = PelraRioApp.Admin, Password = "admin" });
        var key = (await PelraRioApp.ReadAsync(login))[0]!["scriptKey"]!.ToString();

        // Without a session the script is refused; once logged in, the same key returns a script
        // whose body is "{}".
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().GetAsync($"/api/script/{key}")).StatusCode);
        var client = await _app.LoginAsync();
        var script = await PelraRioApp.ReadAsync(await client.GetAsync($"/api/script/{key}"));
        Assert.Equal(key, script["scriptKey"]!.ToString());
        Assert.Equal("{}", script["script"]!.ToString());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/script/no-such-key")).StatusCode);
        // An unknown key gives NotFound for both reading and deleting.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/script/no-such-key")).StatusCode);
    }

    [Fact]
    public async Task Post_creates_a_script_under_its_key()
    {
        // Anonymous posting is refused before any script is stored.
        var anonymous = await _app.CreateClient().PostAsJsonAsync("/api/script", new { ScriptKey = "menu-key", Script = "{}", RecordCreated = DateTime.UtcNow });
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        var client = await _app.LoginAsync();
        var created = await client.PostAsJsonAsync("/api/script", new { ScriptKey = "menu-key", Script = "{\"menu\":1}", RecordCreated = DateTime.UtcNow });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The Location header points at the new script's key route.
        Assert.EndsWith("/api/script/menu-key", created.Headers.Location!.ToString());
        Assert.Equal("{\"menu\":1}", (await PelraRioApp.ReadAsync(await client.GetAsync("/api/script/menu-key")))["script"]!.ToString());
    }

    [Fact]
    public async Task Put_text_plain_replaces_a_script_or_creates_a_missing_one()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().PutAsync("/api/script/put-key", PlainText("\"x\""))).StatusCode);
        var client = await _app.LoginAsync();
        // The body is a JSON string literal that holds JSON, e.g. "{\"v\":1}" with its outer
        // quotes, and the script is stored without those outer quotes.
        var created = await client.PutAsync("/api/script/put-key", PlainText("\"{\\\"v\\\":1}\""));
        // PUT to a missing key creates it (Created); the second PUT to the same key replaces it
        // (OK).
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        var replaced = await client.PutAsync("/api/script/put-key", PlainText("\"{\\\"v\\\":2}\""));
        Assert.Equal(HttpStatusCode.OK, replaced.StatusCode);
        Assert.Equal("{\"v\":2}", (await PelraRioApp.ReadAsync(await client.GetAsync("/api/script/put-key")))["script"]!.ToString());
        using var ctx = ContextBuilder.CreateIW8Context();
        // Only one row exists for the key, so the replace updated the row instead of adding
        // another.
        Assert.Single(ctx.IW8Scripts.Where(script => script.ScriptKey == "put-key"));
    }

    [Fact]
    public async Task Delete_marks_the_script_deleted_and_get_no_longer_finds_it()
    {
        var client = await _app.LoginAsync();
        // Setup only: its status is not checked here.
        await client.PutAsync("/api/script/gone-key", PlainText("\"x\""));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().DeleteAsync("/api/script/gone-key")).StatusCode);
        var deleted = await client.DeleteAsync("/api/script/gone-key");
        // Unlike v2 deletes, this delete answers OK with the record in the body, marked
        // recordDeleted.
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.True((bool)(await PelraRioApp.ReadAsync(deleted))["recordDeleted"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/script/gone-key")).StatusCode);
    }

    /// <summary>
    /// Reads the id only when Created is expected; for any other expected status it returns 0
    /// without reading the body.
    /// </summary>
    private static async Task<int> PostV2Async(HttpClient client, object body, HttpStatusCode expected = HttpStatusCode.Created)
    {
        var response = await client.PostAsJsonAsync(V2, body);
        Assert.Equal(expected, response.StatusCode);
        return expected == HttpStatusCode.Created ? (int)(await PelraRioApp.ReadAsync(response))["id"]! : 0;
    }

    [Fact]
    public async Task V2_create_builds_the_key_from_the_scope()
    {
        var admin = await _app.LoginAsync();
        // Company, location and user 1 give the key adv-1-1-1; a body with no scope gives
        // adv-default.
        var response = await admin.PostAsJsonAsync(V2, new { IW8CompanyId = 1, IW8LocationId = 1, IW8UserId = 1, Script = "a" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("adv-1-1-1", (await PelraRioApp.ReadAsync(response))["scriptKey"]!.ToString());

        response = await admin.PostAsJsonAsync(V2, new { Script = "d" });
        Assert.Equal("adv-default", (await PelraRioApp.ReadAsync(response))["scriptKey"]!.ToString());
    }

    [Fact]
    public async Task V2_list_gets_adv_scripts_only()
    {
        var admin = await _app.LoginAsync();
        var id = await PostV2Async(admin, new { IW8CompanyId = 1, Script = "list" });
        // Filtered by company 1, the list holds the new script, every key starts with adv-, and
        // totalResults equals the number returned, so all matches fit on one page.
        var list = await PelraRioApp.ReadAsync(await admin.GetAsync($"{V2}?iW8CompanyId=1"));
        var keys = list["results"]!.Select(script => script["scriptKey"]!.ToString()).ToList();
        Assert.Contains(list["results"]!, script => (int)script["id"]! == id);
        Assert.All(keys, key => Assert.StartsWith("adv-", key));
        Assert.Equal(keys.Count, (int)list["metaData"]!["totalResults"]!);
    }

    [Fact]
    public async Task V2_get_update_and_delete_a_script_by_id()
    {
        var admin = await _app.LoginAsync();
        var id = await PostV2Async(admin, new { IW8CompanyId = 1, IW8LocationId = 1, Script = "old" });
        Assert.Equal("old", (await PelraRioApp.ReadAsync(await admin.GetAsync($"{V2}/{id}")))["script"]!.ToString());

        // The PUT moves the script to user level by adding IW8UserId; the read-back reports it
        // under the field name iW8UserID.
        var put = await admin.PutAsJsonAsync($"{V2}/{id}", new { IW8CompanyId = 1, IW8LocationId = 1, IW8UserId = 1, Script = "new" });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var updated = await PelraRioApp.ReadAsync(await admin.GetAsync($"{V2}/{id}"));
        Assert.Equal("new", updated["script"]!.ToString());
        Assert.Equal(1, (int)updated["iW8UserID"]!);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"{V2}/{id}")).StatusCode);
        // Once deleted, the script is NotFound both for reading and for a second delete.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{V2}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{V2}/{id}")).StatusCode);
    }

    /// <summary>A user of another company, with a location there; with permissions null the user administers that scope.</summary>
    private async Task<(HttpClient Client, int CompanyId, int LocationId, int UserId)> CustomerUserAsync(string email, string? permissions = null)
    {
        // Ids are copied out of the using block so they can be returned after the context is
        // disposed.
        int companyId, locationId, userId;
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var company = new IW8Companies { Name = email, RecordCreated = DateTime.UtcNow };
            var location = new IW8Locations { Company = company, Name = email, RefNo = 7, RecordCreated = DateTime.UtcNow };
            // CompanyId starts at 0 and is set after the first save, because the company's id
            // exists only then; the company is saved through the location's navigation.
            var user = new IW8Users { Email = email, Password = "pw", CompanyId = 0, IW8Permissions = permissions, RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.Add(location);
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            user.CompanyId = company.Id;
            // Links the user to the new location so the session covers that scope.
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = location.Id, RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
            (companyId, locationId, userId) = (company.Id, location.Id, user.Id);
        }
        var client = _app.CreateClient();
        // Opens a session for the new user and sends its sessionKey as a bearer token on every
        // later request.
        var session = await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = email, Password = "pw" });
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");
        return (client, companyId, locationId, userId);
    }

    [Fact]
    public async Task V2_sessions_reach_only_scripts_of_their_own_companies_and_locations()
    {
        var admin = await _app.LoginAsync();
        // Admin makes one script in company 1, location 1, and one with no scope; the customer
        // then makes one in its own company and location.
        var employeeScript = await PostV2Async(admin, new { IW8CompanyId = 1, IW8LocationId = 1, Script = "yard 1" });
        var shared = await PostV2Async(admin, new { Script = "everyone" });
        var (customer, companyId, locationId, _) = await CustomerUserAsync("boss@customer.test");
        var own = await PostV2Async(customer, new { IW8CompanyId = companyId, IW8LocationId = locationId, Script = "mine" });

        // An unfiltered list shows the customer its own script and the shared one, but not the
        // company 1 script.
        var ids = (await PelraRioApp.ReadAsync(await customer.GetAsync(V2)))["results"]!.Select(script => (int)script["id"]!).ToList();
        Assert.Contains(own, ids);
        Assert.Contains(shared, ids);
        Assert.DoesNotContain(employeeScript, ids);

        // Asking explicitly for company 1 or location 1, or reading or deleting the company 1
        // script by id, is Forbidden rather than empty or NotFound.
        Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync($"{V2}?iW8CompanyId=1")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync($"{V2}?iW8LocationId=1")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await customer.GetAsync($"{V2}/{employeeScript}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await customer.DeleteAsync($"{V2}/{employeeScript}")).StatusCode);
        // Only employees make scripts with no company; nobody moves a script out of reach.
        await PostV2Async(customer, new { Script = "for all" }, HttpStatusCode.Forbidden);
        await PostV2Async(customer, new { IW8CompanyId = 1, Script = "theirs" }, HttpStatusCode.Forbidden);
        // Moving its own script into company 1 is refused, and the database row still holds the
        // original text.
        var move = await customer.PutAsJsonAsync($"{V2}/{own}", new { IW8CompanyId = 1, Script = "moved" });
        Assert.Equal(HttpStatusCode.Forbidden, move.StatusCode);
        using var ctx = ContextBuilder.CreateIW8Context();
        Assert.Equal("mine", ctx.IW8Scripts.Find(own)!.Script);
    }

    [Fact]
    public async Task V2_non_administrators_keep_to_their_own_user_level_scripts()
    {
        var (boss, companyId, locationId, _) = await CustomerUserAsync("owner@shop.test");
        // The boss has null permissions and so administers its scope; the clerk gets a Clerk role
        // instead.
        var (clerk, _, _, clerkId) = await CustomerUserAsync("clerk@shop.test", "{\"PermissionName\":\"Clerk\",\"DefaultPermission\":4}");
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The clerk works at the boss's location.
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = clerkId, LocationId = locationId, RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }
        var companyScript = await PostV2Async(boss, new { IW8CompanyId = companyId, Script = "company" });

        // The clerk may not make a company-level script but may make one tied to its own user id.
        await PostV2Async(clerk, new { IW8CompanyId = companyId, Script = "company" }, HttpStatusCode.Forbidden);
        var mine = await PostV2Async(clerk, new { IW8CompanyId = companyId, IW8UserId = clerkId, Script = "mine" });
        // The clerk can neither change nor delete the boss's company script.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PutAsJsonAsync($"{V2}/{companyScript}", new { IW8CompanyId = companyId, Script = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.DeleteAsync($"{V2}/{companyScript}")).StatusCode);
        // The clerk may not turn its own script into a company-level one by dropping IW8UserId,
        // but may delete it.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PutAsJsonAsync($"{V2}/{mine}", new { IW8CompanyId = companyId, Script = "shared" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await clerk.DeleteAsync($"{V2}/{mine}")).StatusCode);
    }
}
