/*
 * Runs the login, session and API-token endpoints through the HTTP host. Some tests seed users,
 * sessions, drivers or companies straight into the settings/security database with ContextBuilder
 * before calling. Rows seeded this way go through SaveChanges, so the request handlers read them
 * from the database. PelraRioApp.LoginAsync returns a client that already carries a bearer session
 * key. Several tests read that key back, or change the session row it names, to check expiry and
 * rights.
 */
using System.Net;
using System.Net.Http.Json;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Tests;

/// <summary>First start, the logins and the session rules every authenticated call rests on.</summary>
public class LoginTests : IClassFixture<PelraRioApp>
{
    private readonly PelraRioApp _app;

    public LoginTests(PelraRioApp app) => _app = app;

    [Fact]
    public async Task Login_returns_session_companies_and_yard_departments_and_the_key_authenticates()
    {
        // Posts the admin account's seeded credentials directly, so the raw response can be
        // checked before LoginAsync is used.
        var response = await _app.CreateClient().PostAsJsonAsync("/api/login", new { Username = PelraRioApp.Admin, Password = "admin" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The login body is an array, and the test uses its first element.
        var login = (await PelraRioApp.ReadAsync(response))[0]!;
        Assert.Equal("default-script", login["scriptKey"]!.ToString());
        var location = login["companies"]![0]!["locations"]![0]!;
        Assert.Equal("Weighbridge", location["departments"]![0]!["name"]!.ToString());

        var client = await _app.LoginAsync();
        var verify = await PelraRioApp.ReadAsync(await client.GetAsync("/api/telretia/v2/Session/Verify"));
        Assert.Equal(PelraRioApp.Admin, verify["account"]!["email"]!.ToString());

        // An API token verifies too.
        var issued = await client.PostAsJsonAsync("/api/telretia/v2/IW8Companies/1/APITokens", new { Name = "Verify", IW8Locations = new[] { new { IW8LocationID = 1 } } });
        var token = (await PelraRioApp.ReadAsync(issued))["token"]!.ToString();
        var tokenClient = _app.CreateClient();
        tokenClient.DefaultRequestHeaders.Add("X-API-TOKEN", token);
        var tokenVerify = await PelraRioApp.Json(await tokenClient.GetAsync("/api/telretia/v2/Session/Verify"), HttpStatusCode.OK);
        // A client authenticated only by X-API-TOKEN gets the token back as its sessionKey.
        Assert.Equal(token, tokenVerify["sessionKey"]!.ToString());

        // A user without a settings row logs in too.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // Only the user and a location link are added, with no settings row, to show that
            // login does not require one.
            ctx.IW8Users.Add(new IW8Users { Email = "nosettings@login.test", Password = "pw", CompanyId = 1, RecordCreated = DateTime.UtcNow,
                Locations = new List<IW8UserLocations> { new() { LocationId = 1, RecordCreated = DateTime.UtcNow } } });
            ctx.SaveChanges();
        }
        Assert.Equal(HttpStatusCode.OK, (await _app.CreateClient().PostAsJsonAsync("/api/login", new { Username = "nosettings@login.test", Password = "pw" })).StatusCode);
    }

    [Fact]
    public async Task Wrong_password_missing_session_and_licence_headers_are_refused()
    {
        var client = _app.CreateClient();
        var login = await client.PostAsJsonAsync("/api/login", new { Username = PelraRioApp.Admin, Password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/telretia/v2/Session/Verify")).StatusCode);

        // No licence is ever seeded, so the application headers never pass.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/telretia/v2/Session/Verify");
        // The three application headers are sent together, but with no licence row they give 401.
        request.Headers.Add("X-COMPANY-ID", "1");
        request.Headers.Add("X-LOCATION-REFNO", "1");
        request.Headers.Add("X-LICENSE", "any");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Expired_session_is_refused_and_a_valid_one_slides_its_expiry()
    {
        var expired = Guid.NewGuid();
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // Issued, last contact and expiry all lie in the past, so the bearer check must refuse
            // this key.
            ctx.IW8Sessions.Add(new IW8Session
            {
                Id = expired, Issued = DateTime.UtcNow.AddHours(-3), LastContact = DateTime.UtcNow.AddHours(-2), Expires = DateTime.UtcNow.AddHours(-1),
                SessionType = SessionType.RESTClient, SessionAccountType = AccountType.ixdeRo, SessionAccountId = 1
            });
            ctx.SaveChanges();
        }
        var client = _app.CreateClient();
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {expired}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/telretia/v2/Session/Verify")).StatusCode);

        var admin = await _app.LoginAsync();
        // LoginAsync puts the session key in the Authorization header as a GUID.
        var key = Guid.Parse(admin.DefaultRequestHeaders.Authorization!.Parameter!);
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // Moves expiry to five minutes ahead. After one successful call, expiry must be more
            // than 50 minutes ahead, so each accepted request pushes it forward.
            ctx.IW8Sessions.Find(key)!.Expires = DateTime.UtcNow.AddMinutes(5);
            ctx.SaveChanges();
        }
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/telretia/v2/Session/Verify")).StatusCode);
        using (var ctx = ContextBuilder.CreateIW8Context())
            Assert.True(ctx.IW8Sessions.Find(key)!.Expires > DateTime.UtcNow.AddMinutes(50));
    }

    [Fact]
    public async Task Driver_logs_in_through_api_Auth_and_v2_Session_Driver()
    {
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var driver = new IW8Drivers { Name = "Dan Driver", Email = "dan@haulier.test", Password = "lorry", RegNo = "AB12 CDE", RecordCreated = DateTime.UtcNow };
            // The driver is linked to location 1 of company 1, which the nested locations in the
            // response show.
            driver.Locations = new List<IW8DriverLocations> { new() { LocationId = 1, CompanyId = 1, RecordCreated = DateTime.UtcNow } };
            ctx.IW8Drivers.Add(driver);
            ctx.SaveChanges();
        }
        var client = _app.CreateClient();
        // ResponseAsArray asks for an array body, which ReadAsync indexes with [0].
        var auth = await client.PostAsJsonAsync("/api/Auth", new { Username = "dan@haulier.test", Password = "lorry", ResponseAsArray = true });
        Assert.Equal(HttpStatusCode.OK, auth.StatusCode);
        var driverView = (await PelraRioApp.ReadAsync(auth))[0]!;
        Assert.Equal("AB12 CDE", driverView["regNo"]!.ToString());
        Assert.Equal(1, (int)driverView["locations"]![0]!["locations"]![0]!["locationId"]!);

        var session = await client.PostAsJsonAsync("/api/telretia/v2/Session/Driver", new { Username = "dan@haulier.test", Password = "lorry" });
        // The v2 driver session answers 201 with a key. A wrong password gives 401.
        Assert.Equal(HttpStatusCode.Created, session.StatusCode);
        Assert.False(string.IsNullOrEmpty((await PelraRioApp.ReadAsync(session))["sessionKey"]!.ToString()));

        var wrong = await client.PostAsJsonAsync("/api/telretia/v2/Session/Driver", new { Username = "dan@haulier.test", Password = "van" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task V2_session_and_CreateAs_for_employees_only()
    {
        var client = _app.CreateClient();
        var session = await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = PelraRioApp.Admin, Password = "admin" });
        Assert.Equal(HttpStatusCode.Created, session.StatusCode);
        // An employee session reports isPortalAccount false.
        Assert.False((bool)(await PelraRioApp.ReadAsync(session))["isPortalAccount"]!);

        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var company = new IW8Companies { Name = "Customer Ltd", RecordCreated = DateTime.UtcNow };
            var location = new IW8Locations { Company = company, Name = "Customer yard", RefNo = 7, RecordCreated = DateTime.UtcNow };
            // CompanyId starts at 0 and is set after the first SaveChanges, because the new
            // company's Id exists only once it is saved.
            var user = new IW8Users { Email = "clerk@customer.test", Password = "clerk", CompanyId = 0, RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.Add(location);
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            user.CompanyId = company.Id;
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = location.Id, RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }

        var admin = await _app.LoginAsync();
        // The employee can open a session on behalf of account 1.
        var shadow = await admin.PostAsync("/api/telretia/v2/Session/CreateAs/1", null);
        Assert.Equal(HttpStatusCode.Created, shadow.StatusCode);

        var clerkSession = await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "clerk@customer.test", Password = "clerk" });
        var clerk = _app.CreateClient();
        clerk.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(clerkSession))["sessionKey"]}");
        // The customer clerk gets 403 on the same call, so CreateAs is refused to a customer
        // account.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PostAsync("/api/telretia/v2/Session/CreateAs/1", null)).StatusCode);
    }

    [Fact]
    public async Task Analytics_logs_a_page_for_a_session_and_refuses_without_one()
    {
        var page = new { IW8LocationId = 1, PagePath = "/tickets", PageURI = "https://portal/tickets", PageFriendlyName = "Tickets" };
        // With no session, the analytics log answers 409, not 401.
        Assert.Equal(HttpStatusCode.Conflict, (await _app.CreateClient().PostAsJsonAsync("/api/telretia/IW8Analytics/Log", page)).StatusCode);

        var admin = await _app.LoginAsync();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/telretia/IW8Analytics/Log", page)).StatusCode);
        using var ctx = ContextBuilder.CreateIW8Context();
        var logged = ctx.IW8PageAnalytics.Single(log => log.PagePath == "/tickets");
        // The row is tied to user 1, the admin account that LoginAsync signs in.
        Assert.Equal(1, logged.IW8UserId);
    }

    [Fact]
    public async Task Swagger_UI_and_documents_are_served()
    {
        var client = _app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api-docs/index.html")).StatusCode);
        // The UI page and each of these four named documents must answer 200.
        foreach (var doc in new[] { "Security", "General_V2", "Beta_V3", "TelretiaMobile" })
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/swagger/{doc}/swagger.json")).StatusCode);
    }
}
