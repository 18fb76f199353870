/*
 * Checks the v2 reference data of yard 1 through an admin session. The tests cover paged lists and
 * their metaData, fetches by id with 404 for unknown ids, and the full life of a product: create,
 * read, replace, patch, delete, the checks on its fields and its department restrictions. They
 * also check post codes, settings, activities, cards and companies, then access by anonymous
 * callers and by a read-only user of another yard. GetAsync fails the test on any status other
 * than 200 and returns the parsed body. The class shares one yard database, so each test uses its
 * own product ref numbers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>The v2 yard reference data: units, products and their groups, types and restrictions, post codes, settings, activities, cards, companies.</summary>
public class YardReferenceDataTests : IClassFixture<PelraRioApp>
{
    private const string Yard = "/api/telretia/v2/1";
    private readonly PelraRioApp _app;

    public YardReferenceDataTests(PelraRioApp app) => _app = app;

    private static async Task<JToken> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    /// <summary>
    /// Creates a product on unit 2 at price 5, requires 201 Created, and returns the new product's
    /// id for later requests.
    /// </summary>
    private async Task<int> PostProductAsync(HttpClient client, int refNo, string name)
    {
        var response = await client.PostAsJsonAsync($"{Yard}/Products", new { RefNo = refNo, Name = name, UnitId = 2, UnitPrice = 5 });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (int)(await PelraRioApp.ReadAsync(response))["id"]!;
    }

    [Fact]
    public async Task Units_groups_and_types_list_page_and_fetch_by_id()
    {
        var client = await _app.LoginAsync();
        // With one unit per page, page 2 holds the second unit, Kilogram, while totalResults still
        // counts all eight units.
        var page2 = await GetAsync(client, $"{Yard}/Units?page=2&pageSize=1");
        Assert.Equal(8, (int)page2["metaData"]!["totalResults"]!);
        Assert.Equal(1, (int)page2["metaData"]!["recordsReturned"]!);
        Assert.Equal("Kilogram", page2["results"]![0]!["name"]!.ToString());
        Assert.Equal("lb", (await GetAsync(client, $"{Yard}/Units/8"))["symbol"]!.ToString());

        var groups = await GetAsync(client, $"{Yard}/Products/Groups");
        Assert.Equal("General", groups["results"]![0]!["name"]!.ToString());
        // recordsReturned must match the number of results in the body.
        Assert.Equal(groups["results"]!.Count(), (int)groups["metaData"]!["recordsReturned"]!);
        Assert.Equal(1, (int)(await GetAsync(client, $"{Yard}/Products/Groups/1"))["refNo"]!);
        var types = await GetAsync(client, $"{Yard}/Products/Types");
        Assert.Equal("General", types["results"]![0]!["name"]!.ToString());
        Assert.Equal(types["results"]!.Count(), (int)types["metaData"]!["recordsReturned"]!);
        Assert.Equal(1, (int)(await GetAsync(client, $"{Yard}/Products/Types/1"))["refNo"]!);

        // Unknown ids of every kind answer 404, not 200 with an empty body.
        foreach (var url in new[] { "Units/99", "Products/Groups/99", "Products/Types/99", "Products/9999", "PostCodes/9999" })
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Yard}/{url}")).StatusCode);
    }

    [Fact]
    public async Task Product_is_created_read_replaced_patched_and_marked_deleted()
    {
        var client = await _app.LoginAsync();
        var id = await PostProductAsync(client, 100, "Gravel");
        var product = await GetAsync(client, $"{Yard}/Products/{id}");
        // Unit 2 reads back by name as Kilogram, and a product posted without a group is expected
        // to land in group 1.
        Assert.Equal("Kilogram", product["unitName"]!.ToString());
        Assert.Equal(1, (int)product["productGroupId"]!);
        Assert.True((DateTime)product["recordCreated"]! > DateTime.UtcNow.AddMinutes(-5));

        // PUT replaces the whole product and returns it, here now on unit 1.
        var put = await client.PutAsJsonAsync($"{Yard}/Products/{id}", new { RefNo = 100, Name = "Gravel 20mm", UnitId = 1, UnitPrice = 7 });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal(1, (int)(await PelraRioApp.ReadAsync(put))["unitId"]!);

        // A JSON Patch body with the json-patch media type replaces just the Name.
        var patch = await client.PatchAsync($"{Yard}/Products/{id}",
            new StringContent("[{\"op\":\"replace\",\"path\":\"/Name\",\"value\":\"Sand\"}]", Encoding.UTF8, "application/json-patch+json"));
        Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        Assert.Equal("Sand", (await GetAsync(client, $"{Yard}/Products/{id}"))["name"]!.ToString());

        // Delete only marks the product: the plain list hides it, and with showDeleted it comes
        // back flagged recordDeleted.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Yard}/Products/{id}")).StatusCode);
        Assert.DoesNotContain((await GetAsync(client, $"{Yard}/Products?refNo=100"))["results"]!, p => (int)p["id"]! == id);
        Assert.True((bool)(await GetAsync(client, $"{Yard}/Products?refNo=100&showDeleted=true"))["results"]![0]!["recordDeleted"]!);
    }

    [Fact]
    public async Task Product_rules_refuse_a_missing_unit_a_taken_refNo_and_a_locked_field()
    {
        var client = await _app.LoginAsync();
        var noUnit = await client.PostAsJsonAsync($"{Yard}/Products", new { RefNo = 200, Name = "No unit" });
        Assert.Equal(HttpStatusCode.BadRequest, noUnit.StatusCode);
        // The request leaves out UnitId, so it binds as 0 and is refused with the message naming
        // that value.
        Assert.Equal("UnitId 0 is not a valid value", (await PelraRioApp.ReadAsync(noUnit))["errorDetails"]!.ToString());

        var id = await PostProductAsync(client, 201, "Clay");
        // A PUT that keeps the product's own RefNo is not a clash.
        var taken = await client.PutAsJsonAsync($"{Yard}/Products/{id}", new { RefNo = 201, Name = "Clay", UnitId = 1 });
        Assert.Equal(HttpStatusCode.OK, taken.StatusCode);
        var other = await PostProductAsync(client, 202, "Loam");
        // Moving a second product onto 201 clashes with the active Clay product and is refused
        // with the message below.
        var clash = await client.PutAsJsonAsync($"{Yard}/Products/{other}", new { RefNo = 201, Name = "Loam", UnitId = 1 });
        Assert.Equal("Active product with the RefNo 201 already exists", (await PelraRioApp.ReadAsync(clash))["errorDetails"]!.ToString());

        // RecordCreated may not be patched, so the request is refused with 400.
        var locked = await client.PatchAsync($"{Yard}/Products/{id}",
            new StringContent("[{\"op\":\"replace\",\"path\":\"/RecordCreated\",\"value\":\"2020-01-01\"}]", Encoding.UTF8, "application/json-patch+json"));
        Assert.Equal(HttpStatusCode.BadRequest, locked.StatusCode);
    }

    [Fact]
    public async Task Restrictions_are_added_listed_filter_the_department_and_removed()
    {
        var client = await _app.LoginAsync();
        var id = await PostProductAsync(client, 300, "Topsoil");
        var url = $"{Yard}/Products/{id}/Restrictions";
        var created = await client.PostAsJsonAsync(url, new { DepartmentId = 1 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // A second restriction for the same department and one for unknown department 99 are both
        // refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, new { DepartmentId = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(url, new { DepartmentId = 99 })).StatusCode);

        var list = await GetAsync(client, url);
        Assert.Equal("Weighbridge", list["results"]![0]!["department"]!["name"]!.ToString());
        // Products listed for department 1 leave out the restricted product; pageSize 500 makes
        // the list long enough to show it if it were there.
        Assert.DoesNotContain((await GetAsync(client, $"{Yard}/Products?departmentId=1&pageSize=500"))["results"]!, p => (int)p["id"]! == id);

        // Removing twice shows the first call ends the restriction and the second finds nothing to
        // remove.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/Departments/1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{url}/Departments/1")).StatusCode);
        Assert.Empty((await GetAsync(client, url))["results"]!);
        // With the restriction gone the product is listed for department 1 again.
        Assert.Contains((await GetAsync(client, $"{Yard}/Products?departmentId=1&pageSize=500"))["results"]!, p => (int)p["id"]! == id);

        // Paging past the last restriction returns none and says so.
        var past = await GetAsync(client, $"{url}?showDeleted=true&page=2&pageSize=1");
        // With showDeleted the removed restriction still counts, so totalResults is 1, while page
        // 2 of size 1 returns no rows.
        Assert.Equal(1, (int)past["metaData"]!["totalResults"]!);
        Assert.Equal(0, (int)past["metaData"]!["recordsReturned"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Yard}/Products/9999/Restrictions")).StatusCode);
    }

    [Fact]
    public async Task Post_codes_settings_activities_cards_and_companies_are_listed()
    {
        var now = DateTime.UtcNow;
        // Only IV1 is linked to a region, so a search for high can match Highlands through IV1
        // alone.
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var region = new PostRegions { RefNo = 1, Name = "Highlands", RecordCreated = now, RecordEdited = now, RecordDeleted = false };
            ctx.PostCodes.AddRange(new PostCodes { PostCode = "IV1", PostOffice = "Inverness", Region = region, RecordCreated = now, RecordEdited = now, RecordDeleted = false },
                new PostCodes { PostCode = "AB1", PostOffice = "Aberdeen", RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            var product = new Products { RefNo = 400, Name = "Ballast", CompanyId = 1, UnitId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
            ctx.Activities.Add(new Activities { Type = (int)ActionType.Create, Product = product, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            ctx.Cards.Add(new Cards { RefNo = 1, CompanyId = 1, DepartmentId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();

        // Both the single result and recordsReturned must be 1, so AB1 is not matched.
        var codes = await GetAsync(client, $"{Yard}/PostCodes?search=high");
        Assert.Equal("Highlands", codes["results"]![0]!["regionName"]!.ToString());
        Assert.Single(codes["results"]!);
        Assert.Equal(1, (int)codes["metaData"]!["recordsReturned"]!);
        Assert.Equal("IV1", (await GetAsync(client, $"{Yard}/PostCodes/{codes["results"]![0]!["id"]}"))["postCode"]!.ToString());

        var settings = await GetAsync(client, "/api/telretia/v2/appsettings/1");
        Assert.Contains(settings["results"]!, s => s["name"]!.ToString() == "AppDBVersion" && s["value"]!.ToString() == "6.22.08");

        // Single requires this Create activity to be the only one of the last day, read back as
        // Created with the message 400 Ballast, the product's ref no and name.
        var activity = (await GetAsync(client, "/api/telretia/v2/activites/1?days=1")).Single();
        Assert.Equal("Created", activity["action"]!.ToString());
        Assert.Equal("400 Ballast", activity["message"]!.ToString());

        // The card belongs to department 1, so filtering by department 2 returns none.
        Assert.Single(await GetAsync(client, "/api/telretia/v2/Cards/1?departmentId=1"));
        Assert.Empty(await GetAsync(client, "/api/telretia/v2/Cards/1?departmentId=2"));

        var companies = await GetAsync(client, "/api/scaleit/v2/1/Companies?search=yard");
        Assert.Equal("Yard company", companies["results"]![0]!["name"]!.ToString());
        Assert.Equal(1, (int)companies["metaData"]!["recordsReturned"]!);
        Assert.Empty((await GetAsync(client, "/api/scaleit/v2/1/Companies?search=nothing"))["results"]!);
    }

    [Fact]
    public async Task Yard_access_and_table_permissions_are_checked()
    {
        // With no session the request fails with 401 before any yard check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().GetAsync($"{Yard}/Products")).StatusCode);

        // A customer's own yard, on the same yard database, where its clerk may only read.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The new yard points at the same yard database file but belongs to a new company.
            var location = new IW8Locations { Company = new IW8Companies { Name = "Reader Ltd", RecordCreated = DateTime.UtcNow },
                Name = "Reader yard", RefNo = 8, ConnString = $"Data Source={_app.YardDatabase}", RecordCreated = DateTime.UtcNow };
            var user = new IW8Users { Email = "reader@customer.test", Password = "reader", CompanyId = 0, RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.Add(location);
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            // The location's CompanyId is generated on the first SaveChanges; the tracked user
            // takes it and is stored by the second.
            user.CompanyId = location.CompanyId;
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = location.Id, RecordCreated = DateTime.UtcNow,
                AccountPermissions = "{\"PermissionName\":\"Reader\",\"DefaultPermission\":4}" });
            ctx.SaveChanges();
            var reader = _app.CreateClient();
            var session = await reader.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "reader@customer.test", Password = "reader" });
            reader.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");
            var own = $"/api/telretia/v2/{location.Id}";

            // At its own yard the reader role lets the reader read products and units, but
            // creating or deleting a product answers 403.
            Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync($"{own}/Products")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync($"{own}/Units/1")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync($"{own}/Products", new { RefNo = 500, Name = "Chalk", UnitId = 1 })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await reader.DeleteAsync($"{own}/Products/1")).StatusCode);
            // Yard 1 is not among the reader's yards, so even its reads answer 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync($"{Yard}/Products")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync($"{Yard}/PostCodes")).StatusCode);
        }
    }
}
