/*
 * Drives the v1 create, list, update and delete routes for clients, products, vehicles and
 * projects on yard 1. The entity, including its Id for PUT and DELETE, travels in the request
 * body. Json awaits a call, asserts its status and parses its body, and the other helpers build on
 * it: Send for body-carrying PUT and DELETE, Post expecting 201 Created, NextRefNo for the next
 * free reference number, and Ids to pull ids from a list. The fixture and its databases are shared
 * by the class's tests, so assertions pick out the rows each test created. ClerkAsync seeds a user
 * whose yard role limits it to one client.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>The v1 CRUD of clients, products, vehicles and projects: the entity in the body of GET, POST, PUT, DELETE {yardid}.</summary>
public class V1CrudTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// All four routes address yard 1; projects sit under a different prefix from the rest.
    /// </summary>
    private const string Clients = "/api/telretia/v1/clients/1", Products = "/api/telretia/v1/products/1",
        Vehicles = "/api/telretia/v1/vehicles/1", Projects = "/api/scaleit/v1/projects/1";
    private readonly PelraRioApp _app;

    public V1CrudTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Every checked reply must carry a JSON body, because JToken.Parse throws on an empty one.
    /// </summary>
    private static async Task<JToken> Json(Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{response.StatusCode}: {body}");
        return JToken.Parse(body);
    }

    /// <summary>
    /// DELETE also sends the entity in its body, which HttpClient's shortcut methods cannot do, so
    /// the request is built here.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string url, object body)
        => client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) });

    private static Task<JToken> Post(HttpClient client, string url, object body) => Json(client.PostAsJsonAsync(url, body), Created);

    /// <summary>
    /// The nextrefno route answers with a bare number, cast straight to int.
    /// </summary>
    private static async Task<int> NextRefNo(HttpClient client, string url) => (int)await Json(client.GetAsync($"{url}/nextrefno"), OK);

    /// <summary>
    /// Expects a JSON array whose rows each carry an id.
    /// </summary>
    private static int[] Ids(JToken list) => list.Select(row => (int)row["id"]!).ToArray();

    /// <summary>A user of yard 1 whose role lets it see and change only the client with the given id.</summary>
    private async Task<HttpClient> ClerkAsync(string email, string clientId)
    {
        // clientId goes into the filter as text, so a value such as "none" produces a filter that
        // is no number.
        var role = "{\"PermissionName\":\"One client\",\"DefaultPermission\":15,\"TableOverrides\":[{\"TableName\":\"Clients\",\"Permissions\":15,\"Filters\":[{\"Column\":\"Id\",\"AllowedValues\":[\"" + clientId + "\"]}]}]}";
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The role is stored on the user's yard-1 link as AccountPermissions, so it applies at
            // that yard only.
            ctx.IW8Users.Add(new IW8Users { Email = email, Password = "pw", CompanyId = 9999, RecordCreated = DateTime.UtcNow,
                UserSettings = new List<IW8UserSettings> { new() { RecordCreated = DateTime.UtcNow } },
                Locations = new List<IW8UserLocations> { new() { LocationId = 1, AccountPermissions = role, RecordCreated = DateTime.UtcNow } },
                Companies = new List<IW8UserCompanies> { new() { CompanyId = 1, RecordCreated = DateTime.UtcNow } } });
            ctx.SaveChanges();
        }
        return await _app.LoginAsync(email, "pw");
    }

    [Fact]
    public async Task Clients_are_numbered_created_listed_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // RefNo 500 is set explicitly; the next number is only checked to be above it.
        var a = (int)(await Post(admin, Clients, new { Name = "Acme", RefNo = 500, ClientGroupId = 1 }))["id"]!;
        var next = await NextRefNo(admin, Clients);
        Assert.True(next > 500);
        var b = await Post(admin, Clients, new { Name = "Bravo", RefNo = next, ClientGroupId = 1 });
        // Search "a" matches both names; ids below Acme's come from earlier tests and are dropped
        // before comparing the two in order.
        Assert.Equal(new[] { a, (int)b["id"]! }, Ids(await Json(admin.GetAsync($"{Clients}?search=a"), OK)).Where(id => id >= a).Order());

        // PUT answers 201 Created, not 200, and returns the updated client.
        var updated = await Json(Send(admin, HttpMethod.Put, Clients, new { Id = a, Name = "Acme 2", RefNo = 500, ClientGroupId = 1 }), Created);
        Assert.Equal("Acme 2", updated["name"]!.ToString());

        // A user whose yard role shows only Bravo can neither replace nor delete Acme, only Bravo;
        // one whose allowed client id is no number sees no client at all.
        Assert.Empty(await Json((await ClerkAsync("nobody@v1crud.test", "none")).GetAsync(Clients), OK));
        var clerk = await ClerkAsync("bravo@v1crud.test", b["id"]!.ToString());
        // A client outside the clerk's filter answers 404, both for replace and for delete.
        await Json(Send(clerk, HttpMethod.Put, Clients, new { Id = a, Name = "Taken over", RefNo = 500, ClientGroupId = 1 }), NotFound);
        await Json(Send(clerk, HttpMethod.Delete, Clients, new { Id = a }), NotFound);
        // A delete replies with the record marked recordDeleted, and the list then leaves it out.
        Assert.True((bool)(await Json(Send(clerk, HttpMethod.Delete, Clients, new { Id = (int)b["id"]! }), OK))["recordDeleted"]!);
        Assert.True((bool)(await Json(Send(admin, HttpMethod.Delete, Clients, new { Id = a }), OK))["recordDeleted"]!);
        Assert.DoesNotContain(a, Ids(await Json(admin.GetAsync(Clients), OK)));

        // The limit counts live clients only, not the deleted Acme before them.
        var c = (int)(await Post(admin, Clients, new { Name = "Acme 3", RefNo = await NextRefNo(admin, Clients), ClientGroupId = 1 }))["id"]!;
        // With search "acme" and limit 1, only Acme 3 comes back.
        Assert.Equal(c, (int)Assert.Single(await Json(admin.GetAsync($"{Clients}?search=acme&limit=1"), OK))["id"]!);
    }

    [Fact]
    public async Task Client_create_and_update_are_refused_on_the_fields_they_check()
    {
        var admin = await _app.LoginAsync();
        // A ClientGroupId that does not exist is refused with a message naming it.
        var refused = await Json(admin.PostAsJsonAsync(Clients, new { Name = "Nobody", RefNo = 900, ClientGroupId = 99 }), BadRequest);
        Assert.Equal("ClientGroupId 99 does not exist", refused["errorDetails"]!.ToString());
        var a = (int)(await Post(admin, Clients, new { Name = "Taken", RefNo = 901, ClientGroupId = 1 }))["id"]!;
        // The same RefNo twice within company 1 is refused.
        Assert.Equal("RefNo 901 is not unique for company id 1",
            (await Json(admin.PostAsJsonAsync(Clients, new { Name = "Twin", RefNo = 901, ClientGroupId = 1 }), BadRequest))["errorDetails"]!.ToString());
        // A PUT without Id answers 400; one with an Id that does not exist answers 404.
        await Json(Send(admin, HttpMethod.Put, Clients, new { Name = "No id", ClientGroupId = 1 }), BadRequest);
        await Json(Send(admin, HttpMethod.Put, Clients, new { Id = a + 1000, Name = "Gone", ClientGroupId = 1 }), NotFound);
    }

    [Fact]
    public async Task Products_are_numbered_created_listed_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // A yard without products starts at 1.
        Assert.Equal(1, await NextRefNo(admin, Products));
        // The next number is one above the highest in use: after 300 it is 301.
        var a = (int)(await Post(admin, Products, new { Name = "Gravel", RefNo = 300, UnitId = 2 }))["id"]!;
        Assert.Equal(301, await NextRefNo(admin, Products));
        // An omitted RefNo takes the next number, 301.
        var b = await Post(admin, Products, new { Name = "Sand", UnitId = 1 });
        Assert.Equal(301, (int)b["refNo"]!);
        // The productid filter returns the product with its unit's name resolved from UnitId 2.
        Assert.Equal("Kilogram", (await Json(admin.GetAsync($"{Products}?productid={a}"), OK))[0]!["unitName"]!.ToString());

        await Json(Send(admin, HttpMethod.Put, Products, new { Id = a, Name = "Gravel 2", RefNo = 300, UnitId = 2 }), Created);
        // The deleted product is left out of the list, so only Gravel remains.
        await Json(Send(admin, HttpMethod.Delete, Products, new { Id = (int)b["id"]! }), OK);
        var list = await Json(admin.GetAsync(Products), OK);
        Assert.Equal(new[] { a }, Ids(list));
        Assert.Equal("Gravel 2", list[0]!["name"]!.ToString());

        // A number in use is refused; one held only by a deleted product is free again.
        Assert.Equal("Reference Number provided 300 is already in use",
            (await Json(admin.PostAsJsonAsync(Products, new { Name = "Twin", RefNo = 300, UnitId = 1 }), BadRequest))["errorDetails"]!.ToString());
        // 301 was held only by the deleted Sand, so it can be used again.
        await Post(admin, Products, new { Name = "Sand again", RefNo = 301, UnitId = 1 });
        // A ProductGroupRefNo with no matching group is refused.
        await Json(admin.PostAsJsonAsync(Products, new { Name = "Lost", UnitId = 1, ProductGroupRefNo = 99 }), BadRequest);
    }

    [Fact]
    public async Task Vehicles_are_numbered_created_listed_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // RefNo 40 makes the next number 41, which a vehicle created without RefNo receives.
        var a = (int)(await Post(admin, Vehicles, new { RegNo = "AB 123", Name = "Lorry", RefNo = 40 }))["id"]!;
        Assert.Equal(41, await NextRefNo(admin, Vehicles));
        var b = (int)(await Post(admin, Vehicles, new { RegNo = "CD 456", Name = "Tipper" }))["refNo"]!;
        Assert.Equal(41, b);
        // The regno filter finds the vehicle by its exact registration.
        Assert.Equal("Lorry", (await Json(admin.GetAsync($"{Vehicles}?regno=AB 123"), OK))[0]!["name"]!.ToString());

        Assert.Equal("Lorry 2", (await Json(Send(admin, HttpMethod.Put, Vehicles, new { Id = a, RegNo = "AB 123", Name = "Lorry 2", RefNo = 40 }), Created))["name"]!.ToString());
        // An Id that does not exist answers 404 on PUT.
        await Json(Send(admin, HttpMethod.Put, Vehicles, new { Id = a + 1000, RegNo = "ZZ", RefNo = 1 }), NotFound);
        await Json(Send(admin, HttpMethod.Delete, Vehicles, new { Id = a }), OK);
        // The vehicle list does not leave deleted vehicles out; it shows them marked.
        var deleted = (await Json(admin.GetAsync($"{Vehicles}?search=ab 1"), OK)).Single();
        Assert.True((bool)deleted["recordDeleted"]!);
    }

    [Fact]
    public async Task Projects_are_numbered_per_client_created_listed_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        int clientId;
        // Clients are added directly to yard 1's database; the highest id is Builder's, the last
        // one added.
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // The yard's first client is Cash; the test's client comes second.
            ctx.Clients.AddRange(new Clients { RefNo = 1, Name = "Cash", CompanyId = 1, ClientGroupId = 1 }, new Clients { RefNo = 2, Name = "Builder", CompanyId = 1, ClientGroupId = 1 });
            ctx.SaveChanges();
            clientId = ctx.Clients.Max(c => c.Id);
        }
        // A project without a client set takes RefNo 7, making the yard's next number 8.
        var a = (int)(await Post(admin, Projects, new { Name = "Depot", RefNo = 7 }))["id"]!;
        Assert.Equal(8, await NextRefNo(admin, Projects));
        // Without RefNo a client's projects count from 1 on their own.
        var b = await Post(admin, Projects, new { Name = "Bridge", ClientId = clientId });
        Assert.Equal(1, (int)b["refNo"]!);
        // The client's second project gets 2, counting only that client's projects.
        Assert.Equal(2, (int)(await Post(admin, Projects, new { Name = "Tunnel", ClientId = clientId }))["refNo"]!);
        // The clientid filter returns both of the client's projects, each with the client's name.
        var listed = await Json(admin.GetAsync($"{Projects}?clientid={clientId}"), OK);
        Assert.Equal("Builder", listed[0]!["client"]!.ToString());
        Assert.Equal(2, listed.Count());

        Assert.Equal("Depot 2", (await Json(Send(admin, HttpMethod.Put, Projects, new { Id = a, Name = "Depot 2", RefNo = 7 }), Created))["name"]!.ToString());
        // The deleted project is left out of the list, while the updated one keeps its new name.
        await Json(Send(admin, HttpMethod.Delete, Projects, new { Id = (int)b["id"]! }), OK);
        var all = await Json(admin.GetAsync(Projects), OK);
        Assert.DoesNotContain((int)b["id"]!, Ids(all));
        Assert.Equal("Depot 2", all.Single(p => (int)p["id"]! == a)["name"]!.ToString());
        // A client that does not exist is refused by the database, and the code answers 500.
        await Json(admin.PostAsJsonAsync(Projects, new { Name = "Nowhere", ClientId = 9999 }), InternalServerError);
    }

    [Fact]
    public async Task Read_only_caller_lists_but_is_refused_changes()
    {
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The user is saved first so its Id exists for the yard link in the second
            // SaveChanges.
            var user = new IW8Users { Email = "reader@yard.test", Password = "pw", CompanyId = 0, RecordCreated = DateTime.UtcNow };
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            // Its only role is on the yard-1 link, with DefaultPermission 4.
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = 1, AccountPermissions = "{\"PermissionName\":\"Read only\",\"DefaultPermission\":4}", RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }
        var reader = _app.CreateClient();
        // This login goes through the v2 Session route, and its sessionKey becomes the client's
        // bearer token.
        var session = await reader.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "reader@yard.test", Password = "pw" });
        reader.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");

        // Reading is allowed, while each change, on each entity type, answers 403.
        await Json(reader.GetAsync(Vehicles), OK);
        await Json(reader.PostAsJsonAsync(Clients, new { Name = "Nope", RefNo = 950, ClientGroupId = 1 }), Forbidden);
        await Json(reader.PostAsJsonAsync(Vehicles, new { RegNo = "NO 1", RefNo = 950 }), Forbidden);
        await Json(Send(reader, HttpMethod.Put, Products, new { Id = 1, Name = "Nope", UnitId = 1 }), Forbidden);
        await Json(Send(reader, HttpMethod.Delete, Projects, new { Id = 1 }), Forbidden);
        // A caller with no token at all gets 401, not 403.
        Assert.Equal(Unauthorized, (await _app.CreateClient().GetAsync(Clients)).StatusCode);
    }
}
