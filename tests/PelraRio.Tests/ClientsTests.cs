/*
 * Tests the v2 client endpoints of yard 1 through one PelraRioApp that xUnit shares among all
 * tests of the class: each test logs in, makes its own clients in its own RefNo range (100s, 200s
 * and so on, since a taken RefNo is refused), then checks status codes and JSON bodies parsed by
 * PelraRioApp.ReadAsync. Cards, a second department and client groups are written straight into
 * the yard database through ContextBuilder.CreateW8Context(1) and then read or used through the
 * API, which shows both reach the same data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>The v2 clients, their contacts (with portal logins), cards on file and department restrictions, and client groups.</summary>
public class ClientsTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Every URL below starts with this; the final 1 is the yard whose database CreateW8Context(1)
    /// opens in the seeding tests.
    /// </summary>
    private const string Yard = "/api/telretia/v2/1";
    private readonly PelraRioApp _app;

    public ClientsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// The status is asserted before parsing, so a refused call fails here on its code rather than
    /// on a missing JSON field.
    /// </summary>
    private static async Task<JToken> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    /// <summary>
    /// The response body is the assertion message, so a refused create shows the server's reason;
    /// the new row's id comes from the "id" field of the body.
    /// </summary>
    private static async Task<int> PostAsync(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (int)(await PelraRioApp.ReadAsync(response))["id"]!;
    }

    /// <summary>
    /// Address1 is sent as null when left out; the address test searches on it.
    /// </summary>
    private static Task<int> PostClientAsync(HttpClient client, int refNo, string name, string? address = null)
        => PostAsync(client, $"{Yard}/Clients", new { RefNo = refNo, Name = name, CompanyId = 1, Address1 = address });

    /// <summary>
    /// The value is inserted raw, so a string must come quoted: Patch("/Name", "\"Charlie Stone\"")
    /// gives [{"op":"replace","path":"/Name","value":"Charlie Stone"}].
    /// </summary>
    private static StringContent Patch(string path, string json)
        => new($"[{{\"op\":\"replace\",\"path\":\"{path}\",\"value\":{json}}}]", Encoding.UTF8, "application/json-patch+json");

    /// <summary>
    /// The status is not checked; only the errorDetails text of the refusal is returned for
    /// comparison.
    /// </summary>
    private static async Task<string> ErrorAsync(Task<HttpResponseMessage> call) => (await PelraRioApp.ReadAsync(await call))["errorDetails"]!.ToString();

    [Fact]
    public async Task Clients_get_the_next_refNo_are_created_listed_searched_and_read()
    {
        var client = await _app.LoginAsync();
        var a = await PostClientAsync(client, 100, "Acme Haulage", "1 Quarry Road");
        var b = await PostClientAsync(client, 101, "Bravo Metals");
        // Only "above 101" is checked, since other tests may already have taken higher RefNos in
        // the same database.
        Assert.True((int)await GetAsync(client, $"{Yard}/Clients/nextrefno") > 101);

        // Lower-case "quarry" finds "1 Quarry Road", so search covers Address1 and ignores case.
        var found = await GetAsync(client, $"{Yard}/Clients?search=quarry");
        Assert.Equal(a, (int)found["results"]!.Single()["id"]!);
        // Two clientId filters with pageSize=1 and page=2: totalResults still counts both matches,
        // and page 2 holds the second, Bravo, so pages start at 1.
        var both = await GetAsync(client, $"{Yard}/Clients?clientId={a}&clientId={b}&pageSize=1&page=2");
        Assert.Equal(2, (int)both["metaData"]!["totalResults"]!);
        Assert.Equal("Bravo Metals", both["results"]![0]!["name"]!.ToString());

        // No group was sent, so the client lands in group 1, the yard's "General" group.
        Assert.Equal(1, (int)(await GetAsync(client, $"{Yard}/Clients/{b}"))["clientGroupId"]!);
        // With companyId in the query the 101 is read as a RefNo, not an id, and still finds b.
        Assert.Equal(b, (int)(await GetAsync(client, $"{Yard}/Clients/101?companyId=1"))["id"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Yard}/Clients/9999")).StatusCode);
    }

    [Fact]
    public async Task Clients_list_limit_counts_only_clients_that_match_the_filters()
    {
        var client = await _app.LoginAsync();
        await PostClientAsync(client, 150, "Kilo Gravel");
        var match = await PostAsync(client, $"{Yard}/Clients", new { RefNo = 151, Name = "Lima Sand", CompanyId = 1, AccountId = "LIMA-151" });

        // The limit of 1 is applied after the accountId filter, so the one row returned is Lima,
        // not Kilo made just before; "lima-151" also matches "LIMA-151" regardless of case.
        var found = await GetAsync(client, $"{Yard}/Clients?limitRecords=1&accountId=lima-151");
        Assert.Equal(match, (int)found["results"]!.Single()["id"]!);
    }

    [Fact]
    public async Task Client_is_replaced_patched_and_marked_deleted()
    {
        var client = await _app.LoginAsync();
        var id = await PostClientAsync(client, 200, "Charlie Sand");

        // PUT replaces the whole client; sending CreditLimitValue produces a credit limit, seen as
        // a non-null creditLimitId.
        var replaced = await PelraRioApp.ReadAsync(await client.PutAsJsonAsync($"{Yard}/Clients/{id}", new { RefNo = 200, Name = "Charlie Gravel", State = "NY", CreditLimitValue = 1500m }));
        Assert.Equal("NY", replaced["state"]!.ToString());
        Assert.NotNull((int?)replaced["creditLimitId"]);

        // The PATCH addresses the client by RefNo 200 plus companyId, like the GET above.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync($"{Yard}/Clients/200?companyId=1", Patch("/Name", "\"Charlie Stone\""))).StatusCode);
        Assert.Equal("Charlie Stone", (await GetAsync(client, $"{Yard}/Clients/{id}"))["name"]!.ToString());

        // Delete is soft: the client drops out of lists but can still be read by id, flagged
        // recordDeleted.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Yard}/Clients/{id}")).StatusCode);
        Assert.Empty((await GetAsync(client, $"{Yard}/Clients?clientId={id}"))["results"]!);
        Assert.True((bool)(await GetAsync(client, $"{Yard}/Clients/{id}"))["recordDeleted"]!);
        // A deleted client's RefNo no longer counts: it can be given to a new client.
        await PostClientAsync(client, 200, "Delta Fill");
    }

    [Fact]
    public async Task Client_rules_refuse_a_taken_refNo_a_too_long_field_a_locked_field_and_unknown_ids()
    {
        var client = await _app.LoginAsync();
        var id = await PostClientAsync(client, 300, "Echo Recycling");
        await PostClientAsync(client, 301, "Foxtrot Waste");

        // The same message comes from a POST and, on the next line, from a PUT that takes another
        // client's RefNo (301).
        Assert.Equal("RefNo 300 is not unique for company id 1", await ErrorAsync(client.PostAsJsonAsync($"{Yard}/Clients", new { RefNo = 300, Name = "Copy", CompanyId = 1 })));
        Assert.Equal("RefNo 301 is not unique for company id 1", await ErrorAsync(client.PutAsJsonAsync($"{Yard}/Clients/{id}", new { RefNo = 301, Name = "Echo" })));
        // State "NYC" is refused as too long, with no errorDetails checked.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Yard}/Clients", new { Name = "Golf", CompanyId = 1, State = "NYC" })).StatusCode);
        // An unknown company is refused by name.
        Assert.Equal("CompanyId 77 does not exist", await ErrorAsync(client.PostAsJsonAsync($"{Yard}/Clients", new { Name = "Hotel", CompanyId = 77 })));

        // Id cannot be patched.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PatchAsync($"{Yard}/Clients/{id}", Patch("/Id", "5"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{Yard}/Clients/9999", new { Name = "None" })).StatusCode);
        // RefNo 999 with companyId 1 names no client, so the delete gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Yard}/Clients/999?companyId=1")).StatusCode);
    }

    [Fact]
    public async Task Contacts_are_created_listed_read_updated_and_marked_deleted()
    {
        var client = await _app.LoginAsync();
        var owner = await PostClientAsync(client, 400, "India Demolition");
        var other = await PostClientAsync(client, 401, "Juliet Skips");
        // Contacts sit under their client's URL.
        var url = $"{Yard}/clients/{owner}/contacts";
        var ann = await PostAsync(client, url, new { Name = "Ann", Surname = "Lee", Email = "ann@example.test", Tel1 = "555 0101" });
        var ben = await PostAsync(client, url, new { Name = "Ben", Surname = "Ode", Email = "ben@example.test" });

        var list = await GetAsync(client, url);
        // The list keeps creation order: ann, then ben.
        Assert.Equal(new[] { ann, ben }, list["results"]!.Select(c => (int)c["id"]!));
        // "ODE" finds surname "Ode", so contact search ignores case.
        Assert.Equal(ben, (int)(await GetAsync(client, $"{url}?search=ODE"))["results"]!.Single()["id"]!);
        Assert.Equal("555 0101", (await GetAsync(client, $"{url}/{ann}"))["tel1"]!.ToString());
        // A contact read through another client's URL is not found, so contacts are scoped to
        // their owner.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Yard}/clients/{other}/contacts/{ann}")).StatusCode);

        var put = await client.PutAsJsonAsync($"{url}/{ann}", new { Name = "Ann", Surname = "Lee-Ray", Email = "ann@example.test" });
        Assert.Equal("Lee-Ray", (await PelraRioApp.ReadAsync(put))["surname"]!.ToString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{ben}")).StatusCode);
        Assert.Equal(new[] { ann }, (await GetAsync(client, url))["results"]!.Select(c => (int)c["id"]!));
        // showDeleted=true brings the deleted ben back into the count: 2.
        Assert.Equal(2, (int)(await GetAsync(client, $"{url}?showDeleted=true"))["metaData"]!["totalResults"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Yard}/clients/{other}/contacts/{ann}")).StatusCode);
    }

    [Fact]
    public async Task A_portal_contact_owns_a_login_that_follows_its_password_and_goes_with_it()
    {
        var client = await _app.LoginAsync();
        var owner = await PostClientAsync(client, 500, "Kilo Aggregates");
        var url = $"{Yard}/clients/{owner}/contacts";
        // Portal login goes to /api/login, outside the yard prefix, with the contact's e-mail as
        // user name.
        Task<HttpResponseMessage> Login(string user, string password) => client.PostAsJsonAsync("/api/login", new { Username = user, Password = password });
        var body = new { Name = "Kim", Surname = "Park", Email = "kim@example.test", Password = "first1", EnableIW8Access = true };
        var kim = await PostAsync(client, url, body);
        var login = await Login("kim@example.test", "first1");
        // The login answer is a JSON array; its first item's customerPortalAccountID is the owning
        // client's id.
        Assert.Equal(owner, (int)JArray.Parse(await login.Content.ReadAsStringAsync())[0]["customerPortalAccountID"]!);

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{url}/{kim}", body with { Password = "second2" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login("kim@example.test", "second2")).StatusCode);
        // Changing a portal contact's e-mail is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{url}/{kim}", body with { Email = "kim2@example.test" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{kim}")).StatusCode);
        // Deleting the contact also removes its login, so the last valid password now gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("kim@example.test", "second2")).StatusCode);

        // Turning the portal off removes the login too.
        var lou = await PostAsync(client, url, body with { Email = "lou@example.test" });
        // The PUT's own result is not checked; the failed login on the next line shows its effect.
        await client.PutAsJsonAsync($"{url}/{lou}", body with { Email = "lou@example.test", EnableIW8Access = false });
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("lou@example.test", "first1")).StatusCode);

        // No contact is kept when its login can't be made: no password, or an e-mail a login already has.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, body with { Email = "max@example.test", Password = (string?)null })).StatusCode);
        // The admin's e-mail already has a login.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, body with { Email = PelraRioApp.Admin })).StatusCode);
        // Only kim (deleted) and lou count, 2 in all; neither refused POST left a contact behind.
        Assert.Equal(2, (int)(await GetAsync(client, $"{url}?showDeleted=true"))["metaData"]!["totalResults"]!);
    }

    [Fact]
    public async Task Cards_on_file_are_listed_read_with_their_token_and_soft_deleted()
    {
        var client = await _app.LoginAsync();
        var owner = await PostClientAsync(client, 700, "Mike Timber");
        var contact = await PostAsync(client, $"{Yard}/clients/{owner}/contacts", new { Name = "Ned", Surname = "Cole" });
        int visa, other;
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // TypeOfCard 0 and 42 are seeded so both a known and an unknown card type are listed.
            var cards = new[] { (0, "tok-visa"), (42, "tok-other") }.Select(c => new ClientContactsCreditCards
                { ClientContactId = contact, TypeOfCard = c.Item1, FullsteamToken = c.Item2, LastFourDigits = "4242", RecordCreated = DateTime.UtcNow }).ToArray();
            ctx.ClientContactsCreditCards.AddRange(cards);
            ctx.SaveChanges();
            (visa, other) = (cards[0].Id, cards[1].Id);
        }
        var url = $"{Yard}/clients/{owner}/contacts/{contact}/cards";

        var list = await GetAsync(client, url);
        // Type 0 reads as "Visa" and 42 has no text (null); the list leaves the token out.
        Assert.Equal(new[] { "Visa", null }, list["results"]!.Select(c => (string?)c["typeOfCardText"]));
        Assert.Null(list["results"]![0]!["token"]);
        // Only a single-card read returns the token.
        Assert.Equal("tok-other", (await GetAsync(client, $"{url}/{other}"))["token"]!.ToString());

        // Cards are soft-deleted: the list drops the Visa, showDeleted still counts both.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{visa}")).StatusCode);
        Assert.Equal(other, (int)(await GetAsync(client, url))["results"]!.Single()["id"]!);
        Assert.Equal(2, (int)(await GetAsync(client, $"{url}?showDeleted=true"))["metaData"]!["totalResults"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{url}/9999")).StatusCode);
    }

    [Fact]
    public async Task Department_restrictions_are_added_listed_and_removed()
    {
        var client = await _app.LoginAsync();
        var owner = await PostClientAsync(client, 800, "November Plant");
        int second;
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // A second department of company 1, so a client can hold two restrictions.
            var department = new Departments { RefNo = 800, Name = "Transfer station", CompanyId = 1, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow, RecordDeleted = false };
            ctx.Departments.Add(department);
            ctx.SaveChanges();
            second = department.Id;
        }
        var url = $"{Yard}/clients/{owner}/restrictions";

        // Department 1 is the yard's "Weighbridge"; the create answers 201 with the department
        // nested in the body.
        var created = await client.PostAsJsonAsync(url, new { DepartmentId = 1 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("Weighbridge", (await PelraRioApp.ReadAsync(created))["department"]!["name"]!.ToString());
        await PostAsync(client, url, new { DepartmentId = second });
        // A restriction the client already has is refused, as is an unknown department on the next
        // line.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, new { DepartmentId = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, new { DepartmentId = 9999 })).StatusCode);
        // Restrictions are listed in the order they were added.
        Assert.Equal(new[] { "Weighbridge", "Transfer station" }, (await GetAsync(client, url))["results"]!.Select(d => d["name"]!.ToString()));

        // The 1 in the path is the department id, the same id the list reports, as the check on
        // second below shows; a second delete finds nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{url}/1")).StatusCode);
        Assert.Equal(second, (int)(await GetAsync(client, url))["results"]!.Single()["id"]!);
        // An unknown client gives 404 rather than an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Yard}/clients/9999/restrictions")).StatusCode);
    }

    [Fact]
    public async Task Client_groups_are_listed_searched_and_deleted_ones_left_out_on_request()
    {
        // Groups are seeded before logging in; RefNos 900 and 901 keep clear of the yard's own
        // group 1.
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var now = DateTime.UtcNow;
            ctx.ClientGroups.AddRange(
                new ClientGroups { RefNo = 900, Name = "Trade", Remarks = "Account customers", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false },
                new ClientGroups { RefNo = 901, Name = "Old trade", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = true });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        var all = await GetAsync(client, $"{Yard}/clientgroups");
        // Without showDeleted every group is listed, the deleted "Old trade" too, after the yard's
        // "General".
        Assert.Equal(new[] { "General", "Trade", "Old trade" }, all["results"]!.Select(g => g["name"]!.ToString()));
        // showDeleted=false drops "Old trade" even though its name matches "trade".
        Assert.Equal(new[] { "Trade" }, (await GetAsync(client, $"{Yard}/clientgroups?search=trade&showDeleted=false"))["results"]!.Select(g => g["name"]!.ToString()));
        // "ACCOUNT" matches only the Remarks text "Account customers", so search covers Remarks
        // and ignores case.
        Assert.Equal("Trade", (await GetAsync(client, $"{Yard}/clientgroups?search=ACCOUNT"))["results"]!.Single()["name"]!.ToString());
    }
}
