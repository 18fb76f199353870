/*
 * Exercises the v2 project, project-restriction, project-card, department, processing-fee and
 * vehicle endpoints over HTTP through the shared PelraRioApp fixture, mostly as the logged-in
 * admin. Small helpers wrap the requests: Get expects OK, Total reads metaData.totalResults,
 * Create posts and returns the new id, and Patch builds a one-operation replace document. Some
 * tests first seed rows directly through Yard, and two tests lower or raise the AppDBVersion
 * setting to reach version-dependent behaviour, restoring 6.22.08 in a finally block because later
 * tests share the same database. Deletes are checked as soft: rows leave the default list but come
 * back with showDeleted=true.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

using static PelraRio.Tests.PelraRioApp;

namespace PelraRio.Tests;

/// <summary>v2 projects (types, restrictions, cards), departments with the processing-fee calculator, vehicles and groups.</summary>
public class ProjectsDepartmentsVehiclesTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// The segment after v2 is a location id; the reader test puts a freshly created location's id
    /// in the same place.
    /// </summary>
    private const string Projects = "/api/telretia/v2/1/Projects", Departments = "/api/telretia/v2/1/Departments", Vehicles = "/api/Scaleit/v2/1/Vehicles";
    private readonly PelraRioApp _app;

    public ProjectsDepartmentsVehiclesTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Passes OK to Json as the expected status, so callers use Get only where success is the
    /// point.
    /// </summary>
    private static async Task<JToken> Get(HttpClient client, string url) => await Json(await client.GetAsync(url), OK);

    /// <summary>
    /// Reads the count of all matches from metaData rather than counting the results array.
    /// </summary>
    private static async Task<int> Total(HttpClient client, string url) => (int)(await Get(client, url))["metaData"]!["totalResults"]!;

    /// <summary>
    /// Expects Created and returns the id field of the new record, for tests that only need the
    /// key.
    /// </summary>
    private static async Task<int> Create(HttpClient client, string url, object body) => (int)(await Json(await client.PostAsJsonAsync(url, body), Created))["id"]!;

    /// <summary>
    /// Single throws unless exactly one AppDBVersion row exists; the change lands in the database
    /// that every test in the fixture uses.
    /// </summary>
    private static void SetDbVersion(string version) => Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = version);

    /// <summary>
    /// Produces a one-element JSON Patch array, e.g. Patch("/Remarks", "r") sends
    /// [{"op":"replace","path":"/Remarks","value":"r"}].
    /// </summary>
    private static HttpContent Patch(string path, object value) => JsonContent.Create(new[] { new { op = "replace", path, value } });

    [Fact]
    public async Task Projects_are_created_listed_read_replaced_patched_deleted_and_typed()
    {
        var admin = await _app.LoginAsync();
        // Seeds a project type and a client with its client group in one save, and returns the
        // client's generated id for the project to point at.
        var clientId = Yard(ctx =>
        {
            var now = DateTime.UtcNow;
            ctx.ProjectTypes.Add(new ProjectTypes { RefNo = 1, Name = "Civil", RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            var client = new Clients { RefNo = 7, Name = "Acme", CompanyId = 1, ClientGroup = new ClientGroups { RefNo = 1, Name = "Trade", CompanyId = 1, RecordCreated = now, RecordEdited = now }, RecordCreated = now, RecordEdited = now };
            ctx.Clients.Add(client);
            ctx.SaveChanges();
            return client.Id;
        });

        var created = await Json(await admin.PostAsJsonAsync(Projects, new { Name = "Bridge", ClientId = clientId, Address1 = "Quay" }), Created);
        var id = (int)created["id"]!;
        // No RefNo was sent, yet the response carries 1, so the server fills it in.
        Assert.Equal(1, (int)created["refNo"]!);
        // The server stamps recordCreated itself; the five-minute window allows for clock and
        // test-run delay.
        Assert.True((DateTime)created["recordCreated"]! > DateTime.UtcNow.AddMinutes(-5));

        // The lower-case search still finds "Bridge", and the client filter and embedded client
        // name are checked in the same call.
        var found = await Get(admin, $"{Projects}?search=bridge&clientId={clientId}");
        Assert.Equal("Acme", found["results"]![0]!["client"]!["name"]!.ToString());
        Assert.Equal("Quay", (await Get(admin, $"{Projects}/{id}"))["address1"]!.ToString());

        // PUT replaces the whole record: Address1 is left out of the body and so comes back null.
        var replaced = await Json(await admin.PutAsJsonAsync($"{Projects}/{id}", new { Name = "Bridge 2", RefNo = 1, ProjectTypeId = 1 }), OK);
        Assert.Null(replaced["address1"]!.ToObject<string>());
        Assert.Equal(1, (int)replaced["projectTypeId"]!);
        // PATCH changes Remarks alone and returns the updated project.
        Assert.Equal("r", (await Json(await admin.PatchAsync($"{Projects}/{id}", Patch("/Remarks", "r")), OK))["remarks"]!.ToString());

        await Json(await admin.DeleteAsync($"{Projects}/{id}"), NoContent);
        // The soft-deleted project drops out of the default count but is still counted with
        // showDeleted=true.
        Assert.Equal(0, await Total(admin, Projects));
        Assert.Equal(1, await Total(admin, $"{Projects}?showDeleted=true"));

        Assert.Equal("Civil", (await Get(admin, $"{Projects}/Types"))["results"]![0]!["name"]!.ToString());
    }

    [Fact]
    public async Task Project_rules_refuse_bad_references_empty_names_and_unknown_ids()
    {
        var admin = await _app.LoginAsync();
        // A ClientId that matches no client is refused, while a project with no ClientId at all is
        // accepted just below.
        await Json(await admin.PostAsJsonAsync(Projects, new { Name = "Ghost", ClientId = 999 }), BadRequest);
        var id = await Create(admin, Projects, new { Name = "Road" });
        // An empty name and a path naming no field are both refused as bad requests rather than
        // ignored.
        await Json(await admin.PatchAsync($"{Projects}/{id}", Patch("/Name", "")), BadRequest);
        await Json(await admin.PatchAsync($"{Projects}/{id}", Patch("/NoSuchField", "x")), BadRequest);
        await Json(await admin.GetAsync($"{Projects}/999"), NotFound);
    }

    [Fact]
    public async Task Restrictions_are_added_singly_and_in_bulk_listed_and_removed()
    {
        var admin = await _app.LoginAsync();
        var project = await Create(admin, Projects, new { Name = "Restricted" });
        var dept = await Create(admin, Departments, new { Name = "Annex", CompanyId = 1 });
        // This route uses the scaleit prefix, while project CRUD uses telretia.
        var route = $"/api/scaleit/v2/1/Projects/{project}/Restrictions";

        // Department 1 already exists in the yard, so no setup is needed for the first
        // restriction.
        var added = await Json(await admin.PostAsJsonAsync(route, new { DepartmentId = 1 }), Created);
        Assert.Equal(project, (int)added["project"]!["id"]!);
        // Adding the same department twice is refused, as is a department id that does not exist.
        await Json(await admin.PostAsJsonAsync(route, new { DepartmentId = 1 }), BadRequest);
        await Json(await admin.PostAsJsonAsync(route, new { DepartmentId = 999 }), BadRequest);
        // A bulk batch with one bad item saves nothing.
        await Json(await admin.PostAsJsonAsync($"{route}/Bulk", new[] { new { DepartmentId = dept }, new { DepartmentId = 1 } }), BadRequest);
        // Succeeding here with the department from the failed batch proves that batch stored
        // nothing, since a stored row would make this a duplicate.
        await Json(await admin.PostAsJsonAsync($"{route}/Bulk", new[] { new { DepartmentId = dept } }), Created);

        var list = await Get(admin, route);
        // Department 1 comes first and the newly created department second.
        Assert.Equal(new[] { "Weighbridge", "Annex" }, list["results"]!.Select(r => r["department"]!["name"]!.ToString()));

        await Json(await admin.DeleteAsync($"{route}/Departments/{dept}"), NoContent);
        // The second delete finds no live restriction and answers NotFound.
        await Json(await admin.DeleteAsync($"{route}/Departments/{dept}"), NotFound);
        // One live restriction remains; the removed one is still counted with showDeleted=true.
        Assert.Equal(1, await Total(admin, route));
        Assert.Equal(2, await Total(admin, $"{route}?showDeleted=true"));
    }

    [Fact]
    public async Task Project_cards_are_listed_read_and_deleted_only_from_schema_6_22_04()
    {
        var admin = await _app.LoginAsync();
        var project = await Create(admin, Projects, new { Name = "Carded" });
        // The card row is seeded directly, as the test uses no endpoint that creates cards.
        var card = Yard(ctx => ctx.ClientContactsCreditCards.Add(new ClientContactsCreditCards { ProjectId = project, FullsteamToken = "tok", LastFourDigits = "4242", RecordDeleted = false }).Entity);
        var route = $"/api/telretia/v2/1/Projects/{project}/cards";

        var list = await Get(admin, route);
        Assert.Equal("4242", list["results"]![0]!["lastFour"]!.ToString());
        Assert.Equal("tok", (await Get(admin, $"{route}/{card.Id}"))["token"]!.ToString());
        // A card id is only found under the project that owns it; another project id gives
        // NotFound.
        await Json(await admin.GetAsync($"/api/telretia/v2/1/Projects/{project + 100}/cards/{card.Id}"), NotFound);

        // Below 6.22.04 the cards endpoints answer BadRequest; the finally block puts the usual
        // version back even if the assertion fails.
        SetDbVersion("6.22.03");
        try { await Json(await admin.GetAsync(route), BadRequest); }
        finally { SetDbVersion("6.22.08"); }

        await Json(await admin.DeleteAsync($"{route}/{card.Id}"), NoContent);
        Assert.Equal(0, await Total(admin, route));
        Assert.Equal(1, await Total(admin, $"{route}?showDeleted=true"));
    }

    [Fact]
    public async Task Departments_are_created_listed_read_replaced_patched_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // A department needs a CompanyId, and one that points at no company is refused too.
        await Json(await admin.PostAsJsonAsync(Departments, new { Name = "No company" }), BadRequest);
        await Json(await admin.PostAsJsonAsync(Departments, new { Name = "Bad company", CompanyId = 99 }), BadRequest);

        // RefNo 1 is taken by the yard's own department, so the new one gets the next number.
        var next = Yard(ctx => ctx.Departments.Max(d => d.RefNo)) + 1;
        var created = await Json(await admin.PostAsJsonAsync(Departments, new { Name = "South", CompanyId = 1, RefNo = 1 }), Created);
        var id = (int)created["id"]!;
        // The RefNo of 1 in the body is not kept; the server hands out one past the current
        // maximum.
        Assert.Equal(next, (int)created["refNo"]!);

        var read = await Get(admin, $"{Departments}/{id}");
        // businessType was not sent and reads back as 0.
        Assert.Equal(0, (int)read["businessType"]!);
        // The name filter matches a lower-case fragment of the name.
        Assert.Contains("South", (await Get(admin, $"{Departments}?name=sou"))["results"]!.Select(d => d["name"]!.ToString()));

        // PUT with an Email returns it, and the PATCH after it changes only the name.
        var replaced = await Json(await admin.PutAsJsonAsync($"{Departments}/{id}", new { Name = "South 2", CompanyId = 1, Email = "s@yard.test" }), OK);
        Assert.Equal("s@yard.test", replaced["email"]!.ToString());
        Assert.Equal("South 3", (await Json(await admin.PatchAsync($"{Departments}/{id}", Patch("/Name", "South 3")), OK))["name"]!.ToString());

        await Json(await admin.DeleteAsync($"{Departments}/{id}"), NoContent);
        // The deleted department leaves the default list but is still listed with
        // showDeleted=true; the unknown id 999 gives NotFound.
        Assert.DoesNotContain(id, (await Get(admin, Departments))["results"]!.Select(d => (int)d["id"]!));
        Assert.Contains(id, (await Get(admin, $"{Departments}?showDeleted=true"))["results"]!.Select(d => (int)d["id"]!));
        await Json(await admin.GetAsync($"{Departments}/999"), NotFound);
    }

    /// <summary>
    /// Seeds a department with the given fee settings straight into the yard and returns its id;
    /// every call uses RefNo 50 and tells departments apart by name.
    /// </summary>
    private static int FeeDepartment(ProcessingFeeType type, decimal fee, decimal flat) => Yard(ctx =>
    {
        var dept = new Departments { RefNo = 50, Name = $"Fees {type}", CompanyId = 1, CardProcessingFeeType = type, CardProcessingFee = fee, CardProcessingFlatFee = flat };
        ctx.Departments.Add(dept);
        ctx.SaveChanges();
        return dept.Id;
    });

    [Fact]
    public async Task Processing_fee_follows_the_departments_fee_settings()
    {
        var admin = await _app.LoginAsync();
        // Percentage uses only the rate: 2.5% of 12.5 is 0.3125, shown as 0.31, giving a total of
        // 12.81, and the flat 9 is ignored.
        var percent = FeeDepartment(ProcessingFeeType.Percentage, 2.5m, 9m);
        var result = await Get(admin, $"{Departments}/{percent}/Calculate/ProcessingFee?totalAmount=12.5");
        Assert.Equal(0.31m, (decimal)result["processingFee"]!);
        Assert.Equal(12.81m, (decimal)result["estimatedTotal"]!);
        Assert.True((bool)result["settings"]!["enabled"]!);

        // Flat plus percentage: 2.9% of 10 is 0.29, plus 0.30 flat, makes 0.59.
        var flatPlus = FeeDepartment(ProcessingFeeType.FlatPlusPercentage, 2.9m, 0.3m);
        result = await Get(admin, $"{Departments}/{flatPlus}/Calculate/ProcessingFee?totalAmount=10");
        Assert.Equal(0.59m, (decimal)result["processingFee"]!);
        Assert.Equal(2.9m, (decimal)result["settings"]!["rate"]!);

        // Leaving out totalAmount is a bad request; an unknown department is NotFound.
        await Json(await admin.GetAsync($"{Departments}/{percent}/Calculate/ProcessingFee"), BadRequest);
        await Json(await admin.GetAsync($"{Departments}/999/Calculate/ProcessingFee?totalAmount=10"), NotFound);
    }

    [Fact]
    public async Task Flat_processing_fee_comes_from_CardProcessingFee_before_6_22_13_and_from_the_flat_fee_after()
    {
        var admin = await _app.LoginAsync();
        // At the fixture's version 6.22.08 the flat-fee type charges CardProcessingFee (1.5); from
        // 6.22.13 it charges CardProcessingFlatFee (0.75).
        var flat = FeeDepartment(ProcessingFeeType.FlatFee, 1.5m, 0.75m);
        var route = $"{Departments}/{flat}/Calculate/ProcessingFee?totalAmount=10";
        Assert.Equal(1.5m, (decimal)(await Get(admin, route))["processingFee"]!);
        // The finally block restores 6.22.08 so other tests still see the earlier fee rule.
        SetDbVersion("6.22.13");
        try
        {
            var result = await Get(admin, route);
            Assert.Equal(0.75m, (decimal)result["processingFee"]!);
            Assert.Equal(0.75m, (decimal)result["settings"]!["flatFee"]!);
        }
        finally { SetDbVersion("6.22.08"); }
    }

    [Fact]
    public async Task Processing_fee_needs_an_admin_while_a_reader_may_read_departments()
    {
        int yard;
        // The location and user are saved first because the link row needs both generated ids.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // A second yard of another company on the same yard database, so the reader is no employee.
            var location = new IW8Locations { Company = new IW8Companies { Name = "Other Ltd" }, Name = "Other yard", RefNo = 8, ConnString = $"Data Source={_app.YardDatabase}" };
            const string role = "{\"PermissionName\":\"Reader\",\"DefaultPermission\":4}";
            var user = new IW8Users { Email = "reader@other.test", Password = "pw", IW8Permissions = role };
            ctx.AddRange(location, user);
            ctx.SaveChanges();
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = location.Id, AccountPermissions = role });
            ctx.SaveChanges();
            yard = location.Id;
        }
        var reader = _app.CreateClient();
        // Opens a session for the reader and sends its sessionKey as a bearer token on every later
        // request.
        var session = await reader.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "reader@other.test", Password = "pw" });
        reader.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");

        // Reading a department is allowed, but the fee calculator, a department PATCH and a
        // vehicle PUT are all Forbidden for this role.
        await Get(reader, $"/api/telretia/v2/{yard}/Departments/1");
        await Json(await reader.GetAsync($"/api/telretia/v2/{yard}/Departments/1/Calculate/ProcessingFee?totalAmount=10"), Forbidden);
        await Json(await reader.PatchAsync($"/api/telretia/v2/{yard}/Departments/1", Patch("/Name", "x")), Forbidden);
        await Json(await reader.PutAsJsonAsync($"/api/Scaleit/v2/{yard}/Vehicles/1", new { RegNo = "X", RefNo = 1, CompanyId = 1 }), Forbidden);
    }

    [Fact]
    public async Task Vehicles_are_created_in_group_1_listed_read_updated_and_deleted()
    {
        var admin = await _app.LoginAsync();
        // The group search matches a lower-case fragment of the name.
        var groups = await Get(admin, $"{Vehicles}/Groups?search=gen");
        Assert.Equal("General", groups["results"]![0]!["name"]!.ToString());

        // No group was sent and the vehicle lands in group 1.
        var created = await Json(await admin.PostAsJsonAsync(Vehicles, new { RegNo = "AB12 CDE", CompanyId = 1 }), Created);
        var id = (int)created["id"]!;
        Assert.Equal(1, (int)created["vehicleGroupId"]!);

        // The regNo filter matches a lower-case prefix and returns exactly this vehicle.
        Assert.Equal(1, (int)(await Get(admin, $"{Vehicles}?regNo=ab12"))["metaData"]!["recordsReturned"]!);

        var updated = await Json(await admin.PutAsJsonAsync($"{Vehicles}/{id}", new { RegNo = "AB12 CDF", RefNo = 5, CompanyId = 1, Make = "Volvo" }), OK);
        Assert.Equal("Volvo", updated["make"]!.ToString());
        Assert.Equal("AB12 CDF", (await Get(admin, $"{Vehicles}/{id}"))["regNo"]!.ToString());

        await Json(await admin.DeleteAsync($"{Vehicles}/{id}"), NoContent);
        // The ids filter leaves out the deleted vehicle, yet reading it by id still returns it,
        // flagged recordDeleted.
        Assert.Equal(0, await Total(admin, $"{Vehicles}?ids={id}"));
        Assert.True((bool)(await Get(admin, $"{Vehicles}/{id}"))["recordDeleted"]!);
        // Deleting an id that does not exist gives NotFound.
        await Json(await admin.DeleteAsync($"{Vehicles}/999"), NotFound);
    }
}
