/*
 * Drives the legacy api/users routes and the v2 IW8Users routes over HTTP against the shared
 * PelraRioApp fixture. Tests seed users, and a second company's yard, straight into the IW8
 * settings database through ContextBuilder. They then log in either as those users or through the
 * fixture's default login, and check status codes and JSON fields. CallAsync is the one request
 * helper: it sends an optional body, asserts the expected status and returns the parsed JSON. The
 * fixture and its database outlive a single test, so each test uses its own email addresses and
 * SecondYard reuses the yard once it exists.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using static System.Net.HttpStatusCode;
using static System.Net.Http.HttpMethod;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Tests;

/// <summary>IXDERO user accounts, the yards each may use and their roles (api/users and v2 IW8Users).</summary>
public class UsersTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Set once by xUnit from the class fixture; every test gets its HTTP clients and logins from
    /// it.
    /// </summary>
    private readonly PelraRioApp _app;

    public UsersTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Role body used both to replace a role by PUT and as the stored role of a seeded user; tests
    /// read its DefaultPermission back as 4.
    /// </summary>
    private const string Reader = "{\"PermissionName\":\"Reader\",\"DefaultPermission\":4}";

    /// <summary>Yard 2 of a second company (not the employees' company 1), on the same yard database.</summary>
    private int SecondYard()
    {
        // Looks the yard up by name first, so a second call from this or another test returns the
        // same yard instead of adding a twin.
        using var ctx = ContextBuilder.CreateIW8Context();
        var yard = ctx.IW8Locations.FirstOrDefault(location => location.Name == "Yard 2");
        if (yard == null)
        {
            // The company is created through the navigation property, so one SaveChanges inserts
            // both rows and fills in yard.Id.
            yard = new IW8Locations { Company = new IW8Companies { Name = "Second", RecordCreated = DateTime.UtcNow }, Name = "Yard 2", RefNo = 1,
                ConnString = $"Data Source={_app.YardDatabase}", RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.Add(yard);
            ctx.SaveChanges();
        }
        return yard.Id;
    }

    /// <summary>A user of one yard with password "pw"; a null role is the default administrator role.</summary>
    private static int AddUser(string email, int yardId, string? role = null)
    {
        using var ctx = ContextBuilder.CreateIW8Context();
        // Adds the settings, yard link and company link rows together; the company link takes the
        // yard's CompanyId, so a yard id that does not exist fails on Find with a null reference.
        var user = new IW8Users
        {
            Email = email, Password = "pw", CompanyId = 9999, IW8Permissions = role, RecordCreated = DateTime.UtcNow,
            UserSettings = new List<IW8UserSettings> { new() { RecordCreated = DateTime.UtcNow } },
            Locations = new List<IW8UserLocations> { new() { LocationId = yardId, RecordCreated = DateTime.UtcNow } },
            Companies = new List<IW8UserCompanies> { new() { CompanyId = ctx.IW8Locations.Find(yardId)!.CompanyId, RecordCreated = DateTime.UtcNow } },
        };
        ctx.IW8Users.Add(user);
        ctx.SaveChanges();
        // Id is only known after SaveChanges has inserted the row.
        return user.Id;
    }

    /// <summary>
    /// Uses a fresh client each time, so no session is kept and only the status of the login
    /// attempt is returned.
    /// </summary>
    private async Task<HttpStatusCode> LoginStatusAsync(string email, string password)
        => (await _app.CreateClient().PostAsJsonAsync("/api/login", new { Username = email, Password = password })).StatusCode;

    private static async Task<JToken> CallAsync(HttpClient client, HttpMethod method, string url, HttpStatusCode expected, string? body = null)
    {
        // JSON Patch bodies go out as json-patch content; every other body goes out as plain JSON.
        var type = method == Patch ? "application/json-patch+json" : "application/json";
        // A null body sends the request with no content at all, as GET and DELETE need.
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, type) });
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries method, URL, numeric status and the server's reply, so a
        // wrong status shows why.
        Assert.True(expected == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty reply, such as a 204 NoContent, becomes a JSON null instead of making
        // JToken.Parse throw.
        return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
    }

    [Fact]
    public async Task Legacy_users_are_created_listed_read_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // The same create without a login is refused before the administrator's create succeeds.
        await CallAsync(_app.CreateClient(), Post, "/api/users/1", Unauthorized, "{\"Username\":\"legacy@pelrario.local\",\"Password\":\"one\"}");
        var created = await CallAsync(admin, Post, "/api/users/1", Created, "{\"Username\":\"legacy@pelrario.local\",\"Password\":\"one\"}");
        var id = (int)created["id"]!;
        // The returned password must differ from the plain text that was sent.
        Assert.NotEqual("one", created["password"]!.ToString());
        Assert.Equal(OK, await LoginStatusAsync("legacy@pelrario.local", "one"));

        // Filtering by company 1 and the email fragment "legacy" must return exactly the new user.
        var list = await CallAsync(admin, Get, "/api/users/all?companyId=1&email=legacy", OK);
        Assert.Equal(id, (int)list["results"]!.Single()["id"]!);
        // The same route pattern serves a numeric id and an email address.
        Assert.Equal("legacy@pelrario.local", (await CallAsync(admin, Get, $"/api/users/{id}", OK))["email"]!.ToString());
        Assert.Equal(id, (int)(await CallAsync(admin, Get, "/api/users/legacy@pelrario.local", OK))["id"]!);

        // An anonymous delete is refused; after the administrator's delete, the old password no
        // longer logs in.
        await CallAsync(_app.CreateClient(), Delete, "/api/users/legacy@pelrario.local", Unauthorized);
        await CallAsync(admin, Delete, "/api/users/legacy@pelrario.local", OK);
        Assert.Equal(Unauthorized, await LoginStatusAsync("legacy@pelrario.local", "one"));
    }

    [Fact]
    public async Task Legacy_password_change_checks_the_old_password_also_after_a_login()
    {
        // The seeded password is stored as plain "pw"; the wrong-case "PW" must fail.
        AddUser("changer@pelrario.local", 1);
        Assert.Equal(Unauthorized, await LoginStatusAsync("changer@pelrario.local", "PW"));
        Assert.Equal(OK, await LoginStatusAsync("changer@pelrario.local", "pw")); // stores it encrypted
        // The password change runs on an anonymous client, so the old password in the body is the
        // only check.
        var client = _app.CreateClient();
        var body = "{\"username\":\"changer@pelrario.local\",\"oldPassword\":\"OLD\",\"newPassword\":\"new\"}";
        // A wrong old password answers 400; the right one then swaps the passwords, checked by the
        // two logins.
        await CallAsync(client, Put, "/api/users", BadRequest, body.Replace("OLD", "wrong"));
        await CallAsync(client, Put, "/api/users", OK, body.Replace("OLD", "pw"));
        Assert.Equal(OK, await LoginStatusAsync("changer@pelrario.local", "new"));
        Assert.Equal(Unauthorized, await LoginStatusAsync("changer@pelrario.local", "pw"));
    }

    [Fact]
    public async Task Portal_user_is_created_once_and_linked_to_the_company_yard()
    {
        // In the URL, 1 is the yard and 42 comes back as the user's CustomerPortalAccountID.
        const string body = "{\"Username\":\"portal@customer.test\",\"Password\":\"p\"}";
        await CallAsync(_app.CreateClient(), Post, "/api/users/1/42/a", Unauthorized, body);
        var admin = await _app.LoginAsync();
        await CallAsync(admin, Post, "/api/users/1/42/a", OK, body);
        // A second create with the same email is refused, so the portal user exists once.
        await CallAsync(admin, Post, "/api/users/1/42/a", BadRequest, body);
        // The links are checked in the database, since the create answers only with a status.
        using var ctx = ContextBuilder.CreateIW8Context();
        var user = ctx.IW8Users.Single(u => u.Email == "portal@customer.test");
        Assert.Equal(42, ctx.IW8UserSettings.Single(s => s.UserId == user.Id).CustomerPortalAccountID);
        Assert.Equal(1, ctx.IW8UserLocations.Single(l => l.UserId == user.Id).LocationId);
    }

    /// <summary>
    /// Each row runs the same steps on the legacy and the v2 route; the route length goes into the
    /// email so the two rows seed different users.
    /// </summary>
    [Theory]
    [InlineData("/api/users/{0}/Permissions")]
    [InlineData("/api/Telretia/v2/IW8Users/{0}/Permissions")]
    public async Task User_role_defaults_to_administrator_and_is_replaced(string route)
    {
        var admin = await _app.LoginAsync();
        var url = string.Format(route, AddUser($"role{route.Length}@pelrario.local", 1));
        // A user seeded with a null role reads back as Administrator.
        Assert.Equal("Administrator", (await CallAsync(admin, Get, url, OK))["permissionName"]!.ToString());
        await CallAsync(admin, Put, url, OK, Reader);
        Assert.Equal(4, (int)(await CallAsync(admin, Get, url, OK))["defaultPermission"]!);
    }

    [Theory]
    [InlineData("/api/Users/{0}/Locations")]
    [InlineData("/api/Telretia/v2/IW8Users/{0}/Locations")]
    public async Task A_yard_is_granted_listed_and_revoked_and_then_unreachable_for_the_user(string route)
    {
        // The user is seeded at the second company's yard, and the administrator then grants yard
        // 1.
        var admin = await _app.LoginAsync();
        var email = $"yards{route.Length}@second.test";
        var url = string.Format(route, AddUser(email, SecondYard()));
        await CallAsync(admin, Post, $"{url}/1", NoContent);
        // totalResults of 2 counts the user's own second yard plus the granted yard 1.
        Assert.Equal(2, (int)(await CallAsync(admin, Get, url, OK))["metaData"]!["totalResults"]!);
        var user = await _app.LoginAsync(email, "pw");
        // Logged in as the user, the granted yard is readable by its link and named "Yard 1".
        Assert.Equal("Yard 1", (await CallAsync(user, Get, $"{url}/1", OK))["name"]!.ToString());

        // After the revoke, the user gets 403 for the yard and the administrator gets 404, because
        // the link is gone.
        await CallAsync(admin, Delete, $"{url}/1", NoContent);
        await CallAsync(user, Get, $"{url}/1", Forbidden);
        await CallAsync(admin, Get, $"{url}/1", NotFound);
    }

    [Fact]
    public async Task Yard_role_template_is_set_rendered_patched_and_limits_the_user_there()
    {
        var admin = await _app.LoginAsync();
        var id = AddUser("yardrole@pelrario.local", 1);
        var url = $"/api/Users/{id}/Locations/1/Permissions";
        // With no yard role stored, the yard-1 role reads back with DefaultPermission 15.
        Assert.Equal(15, (int)(await CallAsync(admin, Get, url, OK))["defaultPermission"]!);
        // The filter value holds the {{Id}} placeholder, which the server fills in when the role
        // is stored.
        var role = "{\"PermissionName\":\"Clerk\",\"DefaultPermission\":4,\"TableOverrides\":[{\"TableName\":\"Orders\",\"Permissions\":4,\"Filters\":[{\"Column\":\"ClientId\",\"AllowedValues\":[\"{{Id}}\"]}]}]}";
        var compiled = await CallAsync(admin, Put, url, OK, role);
        // The PUT reply holds the rendered role: for a user with id 17, the allowed value comes
        // back as "17".
        Assert.Equal(id.ToString(), compiled["tableOverrides"]![0]!["filters"]![0]!["allowedValues"]![0]!.ToString());
        // A JSON Patch replaces only PermissionName and returns the whole patched role.
        var patched = await CallAsync(admin, Patch, url, OK, "[{\"op\":\"replace\",\"path\":\"/PermissionName\",\"value\":\"Viewer\"}]");
        Assert.Equal("Viewer", patched["permissionName"]!.ToString());

        // Read (4) at yard 1 lets the user read user locations there, but not revoke them (Delete).
        var user = await _app.LoginAsync("yardrole@pelrario.local", "pw");
        await CallAsync(user, Get, $"/api/Users/{id}/Locations/1", OK);
        await CallAsync(user, Delete, $"/api/Users/{id}/Locations/1", Forbidden);

        // The v2 route reads and writes the same stored yard role as the legacy route: Viewer set
        // through one is seen through the other, and Reader likewise.
        var v2 = $"/api/Telretia/v2/IW8Users/{id}/Locations/1/Permissions";
        Assert.Equal("Viewer", (await CallAsync(admin, Get, v2, OK))["permissionName"]!.ToString());
        await CallAsync(admin, Put, v2, OK, Reader);
        Assert.Equal("Reader", (await CallAsync(admin, Get, url, OK))["permissionName"]!.ToString());

        // The parent company sets roles at another company's yard too, where a user has a role only with the yard.
        var yard = SecondYard();
        var far = AddUser("far@second.test", yard);
        await CallAsync(admin, Put, $"/api/Users/{far}/Locations/{yard}/Permissions", OK, Reader);
        // This user has no yard-1 link, so both PUT and PATCH of a yard-1 role answer 404.
        await CallAsync(admin, Put, $"/api/Users/{far}/Locations/1/Permissions", NotFound, Reader);
        await CallAsync(admin, Patch, $"/api/Users/{far}/Locations/1/Permissions", NotFound, "[]");
    }

    [Fact]
    public async Task V2_user_is_created_read_patched_given_a_password_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // The new user gets the Reader role and a yard given by company id and yard RefNo instead
        // of yard id.
        var created = await CallAsync(admin, Post, "/api/telretia/v2/IW8Users", Created,
            "{\"Email\":\"v2@pelrario.local\",\"Password\":\"first\",\"FirstName\":\"Vee\",\"IW8Role\":" + Reader + ",\"IW8Locations\":[{\"IW8CompanyId\":1,\"IW8LocationRefNo\":1}]}");
        // The create reply's id builds the URL for every later call in this test.
        var url = $"/api/telretia/v2/IW8Users/{created["id"]}";
        Assert.Equal(OK, await LoginStatusAsync("v2@pelrario.local", "first"));
        Assert.Equal(4, (int)(await CallAsync(admin, Get, $"{url}/Permissions", OK))["defaultPermission"]!);
        // The email filter takes a fragment; "v2@" finds just this user.
        Assert.Equal("Vee", (await CallAsync(admin, Get, "/api/telretia/v2/IW8Users?email=v2@", OK))["results"]!.Single()["firstName"]!.ToString());

        var patched = await CallAsync(admin, Patch, url, OK, "[{\"op\":\"replace\",\"path\":\"/LastName\",\"value\":\"Two\"}]");
        Assert.Equal("Two", patched["lastName"]!.ToString());
        // A patch of Password is refused; a password changes only through the Password route
        // below.
        await CallAsync(admin, Patch, url, BadRequest, "[{\"op\":\"replace\",\"path\":\"/Password\",\"value\":\"x\"}]");

        // The administrator sets a password without sending the old one.
        await CallAsync(admin, Post, $"{url}/Password", NoContent, "{\"newPassword\":\"second\"}");
        Assert.Equal(OK, await LoginStatusAsync("v2@pelrario.local", "second"));
        Assert.Equal(Unauthorized, await LoginStatusAsync("v2@pelrario.local", "first"));

        // The delete keeps the record: GET still returns it, marked recordDeleted, while its login
        // stops working.
        await CallAsync(admin, Delete, url, NoContent);
        Assert.True((bool)(await CallAsync(admin, Get, url, OK))["recordDeleted"]!);
        Assert.Equal(Unauthorized, await LoginStatusAsync("v2@pelrario.local", "second"));
    }

    [Fact]
    public async Task Company_administrator_reaches_only_its_own_company()
    {
        // Both users are seeded with a null role, so both act as administrators of the second
        // company's yard.
        var yard = SecondYard();
        AddUser("boss@second.test", yard);
        var colleague = AddUser("colleague@second.test", yard);
        var boss = await _app.LoginAsync("boss@second.test", "pw");

        // A large page size makes sure the colleague is on the page the test reads.
        var emails = (await CallAsync(boss, Get, "/api/telretia/v2/IW8Users?pageSize=100", OK))["results"]!.Select(u => u["email"]!.ToString()).ToList();
        Assert.Contains("colleague@second.test", emails);
        // The fixture's own admin email is left out of the list this administrator sees.
        Assert.DoesNotContain(PelraRioApp.Admin, emails);
        await CallAsync(boss, Get, "/api/telretia/v2/IW8Users/1", Forbidden);
        await CallAsync(boss, Post, "/api/telretia/v2/IW8Users/1/Password", Forbidden, "{\"newPassword\":\"x\"}");
        // Creating a user at yard 1, or granting yard 1 to a colleague, is refused to this
        // company's administrator.
        await CallAsync(boss, Post, "/api/telretia/v2/IW8Users", Forbidden, "{\"Email\":\"sneak@second.test\",\"Password\":\"p\",\"IW8Locations\":[{\"IW8LocationId\":1}]}");
        await CallAsync(boss, Post, $"/api/Telretia/v2/IW8Users/{colleague}/Locations/1", Forbidden);
        // Setting a colleague's company-wide role is allowed.
        await CallAsync(boss, Put, $"/api/Telretia/v2/IW8Users/{colleague}/Permissions", OK, Reader);
    }

    [Fact]
    public async Task Non_administrator_may_only_read_its_own_role_and_change_its_own_password()
    {
        var yard = SecondYard();
        // The clerk carries the Reader role; the other user has the default administrator role.
        var self = AddUser("clerk@second.test", yard, Reader);
        var other = AddUser("other@second.test", yard);
        var clerk = await _app.LoginAsync("clerk@second.test", "pw");

        // The clerk may read only its own role, and may set no role at all, on either route.
        await CallAsync(clerk, Get, $"/api/Telretia/v2/IW8Users/{self}/Permissions", OK);
        await CallAsync(clerk, Get, $"/api/Telretia/v2/IW8Users/{other}/Permissions", Forbidden);
        await CallAsync(clerk, Put, $"/api/Telretia/v2/IW8Users/{self}/Permissions", Forbidden, Reader);
        await CallAsync(clerk, Put, $"/api/users/{self}/Permissions", Forbidden, Reader);
        // Granting yards, deleting users and setting passwords for another user are all refused.
        await CallAsync(clerk, Post, $"/api/Telretia/v2/IW8Users/{other}/Locations/1", Forbidden);
        await CallAsync(clerk, Delete, $"/api/telretia/v2/IW8Users/{other}", Forbidden);
        await CallAsync(clerk, Post, $"/api/telretia/v2/IW8Users/{other}/Password", Forbidden, "{\"newPassword\":\"x\"}");

        var password = $"/api/telretia/v2/IW8Users/{self}/Password";
        // Unlike the administrator's change, the clerk's own change needs the right old password:
        // a wrong one answers 400.
        await CallAsync(clerk, Post, password, BadRequest, "{\"oldPassword\":\"wrong\",\"newPassword\":\"mine\"}");
        await CallAsync(clerk, Post, password, NoContent, "{\"oldPassword\":\"pw\",\"newPassword\":\"mine\"}");
        Assert.Equal(OK, await LoginStatusAsync("clerk@second.test", "mine"));
    }
}
