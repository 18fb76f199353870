/*
 * Integration tests drive the yard user endpoints over HTTP with a logged-in client from the
 * shared PelraRioApp fixture. After each call they open a fresh database context for weighing
 * system 1 to check what the server stored. Users get random names, so tests that share the
 * fixture's database do not see each other's rows. The helpers create a user through v2, read back
 * its id, and read its settings. The tests cover listing, searching, creation with encrypted
 * passwords and default settings, paging, copying of profile permissions, update, soft delete,
 * password reset and the credential check on both API versions.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.Security.WeighingSystem;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>Yard operator users: v1 users, v2 Users, user profiles and the yard credential check.</summary>
public class YardUsersTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Both prefixes end in weighing system id 1, the same number the database checks pass to
    /// CreateW8Context. They are constants, so the Theory below can use them inside its InlineData
    /// attributes.
    /// </summary>
    private const string V1 = "/api/telretia/v1/users/1", V2 = "/api/Telretia/v2/1/Users";
    private readonly PelraRioApp _app;

    public YardUsersTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Takes the first eight hex characters of a new Guid, for example "op3f9a1c2b". The result is
    /// always lowercase, which the repeat-name test relies on when it sends the name in upper case.
    /// </summary>
    private static string NewName() => "op" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Reads the new id from the database by exact name, not from the response body. Single throws
    /// unless exactly one row has that name.
    /// </summary>
    private static async Task<int> CreateAsync(HttpClient client, string name, string password = "pw")
    {
        var response = await client.PostAsJsonAsync(V2, new { Name = name, Password = password, ProfileId = 1 });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        using var ctx = ContextBuilder.CreateW8Context(1);
        return ctx.Users.Single(user => user.Name == name).Id;
    }

    /// <summary>
    /// Collects one user's AppSettings rows into a name-to-value map. ToDictionary throws if a user
    /// has two settings with the same name, which would fail the calling test.
    /// </summary>
    private static Dictionary<string, string> Settings(int userId)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        return ctx.AppSettings.Where(s => s.UserId == userId).ToDictionary(s => s.Name, s => s.Value);
    }

    [Fact]
    public async Task V1_lists_and_searches_users_without_their_passwords()
    {
        var client = await _app.LoginAsync();
        var users = await PelraRioApp.ReadAsync(await client.GetAsync(V1));
        var admin = users.Single(user => user["name"]!.ToString() == "admin");
        // In v1 the password key is present but null, while the v2 reads further down expect the
        // property to be absent altogether.
        Assert.Equal(JTokenType.Null, admin["password"]!.Type);

        // "ADM" finding "admin" shows that the v1 search ignores case. Assert.Single still holds
        // alongside random users because their names use only "op" and hex digits, which never
        // contain "m".
        var found = await PelraRioApp.ReadAsync(await client.GetAsync(V1 + "?search=ADM"));
        Assert.Equal("admin", Assert.Single(found)["name"]!.ToString());
    }

    [Fact]
    public async Task V1_creates_a_user_with_an_encrypted_password_and_the_user_settings()
    {
        var client = await _app.LoginAsync();
        var name = NewName();
        var response = await client.PostAsJsonAsync(V1, new { Name = name, Password = "secret", ProfileId = 1, Email = "op@yard" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal(JTokenType.Null, (await PelraRioApp.ReadAsync(response))["password"]!.Type);

        using var ctx = ContextBuilder.CreateW8Context(1);
        var user = ctx.Users.Single(u => u.Name == name);
        // The stored value equals a fresh Encrypt of the same text, so the encryption gives the
        // same output for the same input. Decrypt recovers the plain text.
        Assert.Equal(new W8Security().Encrypt("secret"), user.Password);
        Assert.Equal("secret", new W8Security().Decrypt(user.Password));
        var settings = Settings(user.Id);
        // A new user gets exactly twelve setting rows, with SaveUI defaulting to "True" and
        // PrintStatus to "1".
        Assert.Equal(12, settings.Count);
        Assert.Equal("True", settings["SaveUI"]);
        Assert.Equal("1", settings["PrintStatus"]);
    }

    [Fact]
    public async Task V2_lists_users_in_pages_with_profile_names()
    {
        var client = await _app.LoginAsync();
        await CreateAsync(client, NewName());
        var page = await PelraRioApp.ReadAsync(await client.GetAsync(V2 + "?pageSize=1"));
        // There are at least two users, admin and the one just created, yet pageSize=1 returns one
        // record. The first record carries the Administrator profile name.
        Assert.True((int)page["metaData"]!["totalResults"]! >= 2);
        Assert.Equal(1, (int)page["metaData"]!["recordsReturned"]!);
        Assert.Equal("Administrator", page["results"]![0]!["profileName"]!.ToString());
    }

    [Fact]
    public async Task V2_create_gives_the_profile_template_to_each_department_and_refuses_repeats_and_no_profile()
    {
        // Seeds a template permission row for profile 1 with no user or department, on a new
        // Tickets module with permission 7. Creating a user should then copy it.
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var now = DateTime.UtcNow;
            var module = new Modules { Name = "Tickets", RecordCreated = now, RecordEdited = now };
            ctx.ProfilePermissions.Add(new ProfilePermissions { ProfileId = 1, Module = module, Permission = 7, RecordCreated = now, RecordEdited = now });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        var name = NewName();
        var response = await client.PostAsJsonAsync(V2, new { Name = name, Password = "pw", ProfileId = 1, HidePrices = true });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);

        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var user = ctx.Users.Single(u => u.Name == name);
            // Exactly one permission row should belong to the new user, tied to department 1 with
            // the template's permission 7.
            var perm = Assert.Single(ctx.ProfilePermissions.Where(p => p.UserId == user.Id));
            Assert.Equal((1, 7), (perm.DepartmentId!.Value, perm.Permission));
            Assert.Equal("True", Settings(user.Id)["HidePrices"]);
        }

        // The name differs only in case, so the 400 shows that the duplicate-name check ignores
        // case.
        var repeat = await client.PostAsJsonAsync(V2, new { Name = name.ToUpper(), Password = "pw", ProfileId = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, repeat.StatusCode);
        // Leaving out ProfileId is refused with 400.
        var noProfile = await client.PostAsJsonAsync(V2, new { Name = NewName(), Password = "pw" });
        Assert.Equal(HttpStatusCode.BadRequest, noProfile.StatusCode);
    }

    [Fact]
    public async Task V2_gets_a_user_by_id_without_its_password()
    {
        var client = await _app.LoginAsync();
        var name = NewName();
        var id = await CreateAsync(client, name);
        var user = (JObject)await PelraRioApp.ReadAsync(await client.GetAsync($"{V2}/{id}"));
        Assert.Equal(name, user["name"]!.ToString());
        Assert.Equal("Administrator", user["profileName"]!.ToString());
        Assert.Null(user.Property("password"));

        // An id of 9999 is taken as not existing and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{V2}/9999")).StatusCode);
    }

    [Fact]
    public async Task V2_update_changes_the_user_and_its_given_settings_and_keeps_the_others()
    {
        var client = await _app.LoginAsync();
        var id = await CreateAsync(client, NewName());
        var name = NewName();
        // Sends only HidePrices among the settings. The check below expects SaveUI and PrintStatus
        // to keep their creation defaults.
        var response = await client.PutAsJsonAsync($"{V2}/{id}", new { Name = name, ProfileId = 1, Remarks = "night shift", HidePrices = true });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(name, (await PelraRioApp.ReadAsync(response))["name"]!.ToString());

        using (var ctx = ContextBuilder.CreateW8Context(1))
            Assert.Equal("night shift", ctx.Users.Single(u => u.Id == id).Remarks);
        var settings = Settings(id);
        Assert.Equal(("True", "True", "1"), (settings["HidePrices"], settings["SaveUI"], settings["PrintStatus"]));

        // Leaving out ProfileId is refused on update too. An unknown id gives 404 rather than
        // creating a user.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{V2}/{id}", new { Name = name })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{V2}/9999", new { Name = name, ProfileId = 1 })).StatusCode);
    }

    [Fact]
    public async Task V2_delete_flags_the_user_and_the_lists_hide_it()
    {
        var client = await _app.LoginAsync();
        var name = NewName();
        var id = await CreateAsync(client, name);
        // Delete answers 204 but keeps the row and sets RecordDeleted.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{V2}/{id}")).StatusCode);

        using (var ctx = ContextBuilder.CreateW8Context(1))
            Assert.True(ctx.Users.Single(u => u.Id == id).RecordDeleted);
        // The random name matches only this user, so the search result is empty unless
        // showDeleted=true is passed.
        var shown = await PelraRioApp.ReadAsync(await client.GetAsync($"{V2}?search={name}"));
        Assert.Empty(shown["results"]!);
        var all = await PelraRioApp.ReadAsync(await client.GetAsync($"{V2}?search={name}&showDeleted=true"));
        Assert.Single(all["results"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{V2}/9999")).StatusCode);
    }

    [Fact]
    public async Task V2_password_reset_replaces_the_credential()
    {
        var client = await _app.LoginAsync();
        var name = NewName();
        var id = await CreateAsync(client, name, "old");
        var reset = await client.PostAsJsonAsync($"{V2}/{id}/Password", new { Password = "new" });
        Assert.Equal(HttpStatusCode.NoContent, reset.StatusCode);

        // After the reset, the new password passes and the old one gets 400.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"{V2}/Auth", new { Username = name, Password = "new" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{V2}/Auth", new { Username = name, Password = "old" })).StatusCode);
    }

    [Fact]
    public async Task Profiles_are_listed_by_v1_and_v2()
    {
        var client = await _app.LoginAsync();
        // The v1 profiles route uses a different prefix and returns a bare array, while v2 wraps
        // its list in results.
        var v1 = await PelraRioApp.ReadAsync(await client.GetAsync("/api/scaleit/v1/UserProfiles/1"));
        Assert.Equal("Administrator", v1[0]!["name"]!.ToString());
        var v2 = await PelraRioApp.ReadAsync(await client.GetAsync($"{V2}/Profiles"));
        Assert.Equal("Administrator", v2["results"]![0]!["name"]!.ToString());
    }

    [Theory]
    [InlineData(V1 + "/Auth")]
    [InlineData(V2 + "/Auth")]
    public async Task Credential_check_accepts_the_right_password_and_refuses_a_wrong_one(string url)
    {
        var client = await _app.LoginAsync();
        // "ADMIN" is accepted as a username, which shows that the username match ignores case. The
        // returned user has no password property.
        var right = await client.PostAsJsonAsync(url, new { Username = "ADMIN", Password = "admin" });
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        var user = (JObject)await PelraRioApp.ReadAsync(right);
        Assert.Equal("admin", user["name"]!.ToString());
        Assert.Null(user.Property("password"));

        // A password that differs only in case is refused with errorReason "Invalid Login", so
        // passwords are compared case-sensitively.
        var wrong = await client.PostAsJsonAsync(url, new { Username = "admin", Password = "Admin" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("Invalid Login", (await PelraRioApp.ReadAsync(wrong))["errorReason"]!.ToString());

        // A client that never logged in gets 401, so the credential check itself requires an
        // authenticated caller.
        var anonymous = await _app.CreateClient().PostAsJsonAsync(url, new { Username = "admin", Password = "admin" });
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
