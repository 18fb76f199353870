/*
 * Checks the driver endpoints of the v1 company routes and the v2 IW8Drivers routes, covering
 * driver locations, yard vehicles, external keys and the driver login. Helpers seed what the API
 * itself cannot create: vehicles in yard database 1, extra settings locations that point at the
 * same yard database, and users of another company logged in through v2 Session. Drivers reach a
 * location through vehicle-location link rows, which some tests read directly from
 * IW8DriverVehicleLocations. The fixture's admin client works in company 1 at location 1, while
 * clerk clients reach only their own location. Most assertions check the 400, 403 and 404
 * boundaries between the two.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>Drivers (v1 and v2), their locations, yard vehicles and external keys, and the driver login.</summary>
public class DriversTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Base route of the v2 driver endpoints.
    /// </summary>
    private const string V2 = "/api/telretia/v2/IW8Drivers";
    private readonly PelraRioApp _app;

    public DriversTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Adds a vehicle in a new group to yard 1 and returns the Id that SaveChanges generates.
    /// </summary>
    private static int Vehicle(string regNo)
    {
        using var yard = ContextBuilder.CreateW8Context(1);
        var now = DateTime.UtcNow;
        var vehicle = new Vehicles { RegNo = regNo, CompanyId = 1, RecordCreated = now, RecordEdited = now,
            VehicleGroup = new VehicleGroups { Name = "Fleet", CompanyId = 1, RecordCreated = now, RecordEdited = now } };
        yard.Vehicles.Add(vehicle);
        yard.SaveChanges();
        return vehicle.Id;
    }

    /// <summary>A location (on the same yard database) in company 1, or in a new company.</summary>
    private IW8Locations Location(bool newCompany)
    {
        // RefNo 2 and a connection string to the fixture's yard database, so the new location
        // reads the same yard data as location 1.
        using var ctx = ContextBuilder.CreateIW8Context();
        var location = new IW8Locations { Name = "Yard", RefNo = 2, ConnString = $"Data Source={_app.YardDatabase}", RecordCreated = DateTime.UtcNow, CompanyId = 1 };
        // Setting the navigation makes Entity Framework insert the new company and point CompanyId
        // at it on save, replacing the preset 1.
        if (newCompany)
            location.Company = new IW8Companies { Name = "Haulage Ltd", RecordCreated = DateTime.UtcNow };
        ctx.IW8Locations.Add(location);
        ctx.SaveChanges();
        // The returned entity carries the Id and CompanyId filled in by SaveChanges.
        return location;
    }

    /// <summary>A user of another company, with only the given location, logged in through v2 Session.</summary>
    private async Task<HttpClient> ClerkAsync(IW8Locations location, string email)
    {
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The user is linked to exactly one location, which limits what its session can reach.
            var user = new IW8Users { Email = email, Password = "clerk", CompanyId = location.CompanyId, RecordCreated = DateTime.UtcNow };
            user.Locations = new List<IW8UserLocations> { new() { LocationId = location.Id, RecordCreated = DateTime.UtcNow } };
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
        }
        var client = _app.CreateClient();
        var session = await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = email, Password = "clerk" });
        // The session key from v2 Session is sent as a bearer token on every later request of this
        // client.
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");
        return client;
    }

    /// <summary>
    /// One vehicle-location link, at location 1 unless another location is given.
    /// </summary>
    private static object Links(int vehicle, int location = 1) => new[] { new { W8_VehicleID = vehicle, IXDERO_LocationID = location } };

    private static async Task<int> CreateAsync(HttpClient admin, string email, int vehicle)
    {
        // The password "lorry" lets the driver log in later through /api/Auth.
        var created = await admin.PostAsJsonAsync("/api/1/drivers", new { Name = "Driver", Email = email, Password = "lorry", Vehicles = Links(vehicle) });
        Assert.Equal(Created, created.StatusCode);
        return (int)(await PelraRioApp.ReadAsync(created))["id"]!;
    }

    /// <summary>
    /// Awaits the request and asserts only its status.
    /// </summary>
    private static async Task Is(HttpStatusCode code, Task<HttpResponseMessage> call) => Assert.Equal(code, (await call).StatusCode);

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-2xx status, failing the test before parsing.
    /// </summary>
    private static async Task<JToken> OkAsync(HttpClient client, string uri)
        => await PelraRioApp.ReadAsync((await client.GetAsync(uri)).EnsureSuccessStatusCode());

    [Fact]
    public async Task Driver_is_created_with_the_yard_vehicles_of_its_reg_no_read_updated_patched_and_deleted()
    {
        var admin = await _app.LoginAsync();
        var vehicle = Vehicle("DR01");
        // The lower-case reg no still finds vehicle "DR01", so the driver is linked to it at
        // location 1, as the query below confirms.
        var created = await admin.PostAsJsonAsync("/api/1/drivers", new { Name = "Dan", Email = "dan@drivers.test", Password = "lorry", RegNo = "dr01" });
        Assert.Equal(Created, created.StatusCode);
        var id = (int)(await PelraRioApp.ReadAsync(created))["id"]!;
        using (var ctx = ContextBuilder.CreateIW8Context())
            Assert.Equal(vehicle, ctx.IW8DriverVehicleLocations.Single(link => link.ixdeRo_DriverID == id && link.ixdeRo_LocationID == 1).W8_VehicleID);

        // The stored password is never returned; reads show "****".
        Assert.Equal("****", (await OkAsync(admin, $"/api/1/drivers/{id}"))["password"]!.ToString());
        // A driver can also be read by email, ignoring case.
        Assert.Equal(id, (int)(await OkAsync(admin, "/api/1/drivers/DAN@drivers.test"))["id"]!);
        Assert.Equal(id, (int)(await OkAsync(admin, "/api/1/drivers?regno=DR01"))["results"]![0]!["id"]!);

        // This PUT answers 201 with a Location header pointing at the driver, and the name is
        // saved trimmed.
        var put = await admin.PutAsJsonAsync($"/api/1/drivers/{id}", new { Id = id, Name = " Daniel ", Email = "dan@drivers.test", Password = "van", RegNo = "DR01" });
        Assert.Equal(Created, put.StatusCode);
        Assert.EndsWith($"/api/1/drivers/{id}", put.Headers.Location!.ToString());
        Assert.Equal("Daniel", (await OkAsync(admin, $"/api/1/drivers/{id}"))["name"]!.ToString());

        // A JSON Patch replace on /RegNo returns the patched driver.
        var patch = await admin.PatchAsync($"/api/1/drivers/{id}", JsonContent.Create(new[] { new { op = "replace", path = "/RegNo", value = "DR02" } }));
        Assert.Equal("DR02", (await PelraRioApp.ReadAsync(patch))["regNo"]!.ToString());

        await Is(NoContent, admin.DeleteAsync($"/api/1/drivers/{id}"));
        await Is(NotFound, admin.GetAsync($"/api/1/drivers/{id}"));
    }

    [Fact]
    public async Task Driver_calls_refuse_other_companies_unknown_vehicles_and_unreachable_locations()
    {
        var admin = await _app.LoginAsync();
        var id = await CreateAsync(admin, "eve@drivers.test", Vehicle("DR03"));
        // In another company's route a read gives 404, while a delete gives 403.
        await Is(NotFound, admin.GetAsync($"/api/99/drivers/{id}"));
        await Is(Forbidden, admin.DeleteAsync($"/api/99/drivers/{id}"));
        // A body Id different from the route id gives 400.
        await Is(BadRequest, admin.PutAsJsonAsync($"/api/1/drivers/{id}", new { Id = id + 1, Name = "x", Email = "x" }));

        // Creating with an unknown vehicle gives 400, and linking to a location of another company
        // gives 403.
        await Is(BadRequest, admin.PostAsJsonAsync("/api/1/drivers", new { Name = "X", Email = "x@d.test", Vehicles = Links(9999) }));
        await Is(Forbidden, admin.PostAsJsonAsync("/api/1/drivers", new { Name = "X", Email = "x@d.test", Vehicles = Links(1, Location(true).Id) }));
    }

    [Fact]
    public async Task Driver_locations_are_granted_read_and_revoked_with_their_vehicles()
    {
        var admin = await _app.LoginAsync();
        var id = await CreateAsync(admin, "fay@drivers.test", Vehicle("DR04"));
        var second = Location(false);
        var foreign = Location(true);
        var uri = $"/api/1/Drivers/{id}/Locations";

        // Granting the same location twice gives 204 both times; the driver then has 2 locations:
        // 1 through its vehicle and the new one.
        await Is(NoContent, admin.PostAsync($"{uri}/{second.Id}", null));
        await Is(NoContent, admin.PostAsync($"{uri}/{second.Id}", null));
        Assert.Equal(2, (int)(await OkAsync(admin, uri))["metaData"]!["totalResults"]!);
        Assert.Equal(second.Id, (int)(await OkAsync(admin, $"{uri}/{second.Id}"))["id"]!);
        // Granting a location of another company gives 400 on this route.
        await Is(BadRequest, admin.PostAsync($"{uri}/{foreign.Id}", null));

        // After revoking location 1 the driver has no link rows left at all.
        await Is(NoContent, admin.DeleteAsync($"{uri}/1"));
        using (var ctx = ContextBuilder.CreateIW8Context())
            Assert.False(ctx.IW8DriverVehicleLocations.Any(link => link.ixdeRo_DriverID == id));
        // A second revoke gives 404, and reading the revoked location gives 403.
        await Is(NotFound, admin.DeleteAsync($"{uri}/1"));
        await Is(Forbidden, admin.GetAsync($"{uri}/1"));

        // A clerk of another company cannot list this driver's locations.
        var clerk = await ClerkAsync(foreign, "clerk1@haulage.test");
        await Is(Forbidden, clerk.GetAsync(uri));
    }

    [Fact]
    public async Task Yard_vehicles_are_linked_listed_and_unlinked()
    {
        var admin = await _app.LoginAsync();
        var vehicle = Vehicle("DR05");
        // "NONE" matches no yard vehicle, so the driver starts without vehicles and the list below
        // holds only the one linked here.
        var created = await admin.PostAsJsonAsync("/api/1/drivers", new { Name = "Gus", Email = "gus@drivers.test", RegNo = "NONE" });
        var id = (int)(await PelraRioApp.ReadAsync(created))["id"]!;
        var uri = $"/api/1/Drivers/{id}/Vehicles";
        var link = new { W8_VehicleID = vehicle, IXDERO_LocationID = 1 };

        await Is(NoContent, admin.PostAsJsonAsync(uri, link));
        var list = await OkAsync(admin, uri);
        // Each listed link carries the vehicle and the location objects, and linking also gave the
        // driver location 1.
        Assert.Equal(1, (int)list["metaData"]!["recordsReturned"]!);
        var listed = list["results"]![0]!;
        Assert.Equal("DR05", listed["vehicle"]!["regNo"]!.ToString());
        Assert.Equal("Yard 1", listed["location"]!["name"]!.ToString());
        Assert.Equal(1, (int)(await OkAsync(admin, $"/api/1/Drivers/{id}/Locations"))["metaData"]!["totalResults"]!);

        // Unlike at creation, an unknown vehicle gives 404 here, as does an unknown driver.
        await Is(NotFound, admin.PostAsJsonAsync(uri, new { W8_VehicleID = 9999, IXDERO_LocationID = 1 }));
        await Is(NotFound, admin.PostAsJsonAsync("/api/1/Drivers/9999/Vehicles", link));

        // DeleteAsync cannot send a body, so a request message carrying the link as JSON is built.
        // The lambda creates a fresh message for each call because a request message cannot be
        // sent twice.
        var unlink = () => admin.SendAsync(new HttpRequestMessage(HttpMethod.Delete, uri) { Content = JsonContent.Create(link) });
        await Is(NoContent, unlink());
        await Is(NotFound, unlink());
    }

    [Fact]
    public async Task Created_driver_logs_in_sees_its_locations_scales_and_vehicles_and_nothing_of_others()
    {
        var admin = await _app.LoginAsync();
        var vehicle = Vehicle("DR06");
        var id = await CreateAsync(admin, "hal@drivers.test", vehicle);
        // A second driver on the same vehicle, whose data the first driver must not see.
        var other = await CreateAsync(admin, "ian@drivers.test", vehicle);
        int scale;
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // A scale at location 1, which the driver's login response must list.
            var row = new IW8Scales { CompanyId = 1, LocationId = 1, ScaleId = "S1", Name = "Bridge", RecordCreated = DateTime.UtcNow };
            ctx.IW8Scales.Add(row);
            ctx.SaveChanges();
            scale = row.Id;
        }

        var driver = _app.CreateClient();
        // The driver logs in on /api/Auth; its locations are nested twice, with each location's
        // scale ids listed under "scales".
        var auth = await PelraRioApp.ReadAsync(await driver.PostAsJsonAsync("/api/Auth", new { Username = "hal@drivers.test", Password = "lorry" }));
        var location = auth["locations"]![0]!["locations"]![0]!;
        Assert.Equal(1, (int)location["locationId"]!);
        Assert.Contains(scale, location["scales"]!.Select(s => (int)s));

        driver.DefaultRequestHeaders.Add("Authorization", $"Bearer {auth["sessionKey"]}");
        Assert.Equal(1, (int)(await OkAsync(driver, $"/api/1/Drivers/{id}/Locations"))["metaData"]!["totalResults"]!);
        Assert.Equal(vehicle, (int)(await OkAsync(driver, $"/api/1/Drivers/{id}/Vehicles"))["results"]![0]!["vehicleId"]!);
        // The driver's own session is refused for the other driver's data, and it cannot grant
        // itself a location.
        await Is(Forbidden, driver.GetAsync($"/api/1/Drivers/{other}/Locations"));
        await Is(Forbidden, driver.GetAsync($"/api/1/Drivers/{other}/Vehicles"));
        await Is(Forbidden, driver.PostAsync($"/api/1/Drivers/{id}/Locations/1", null));
    }

    [Fact]
    public async Task V2_employee_lists_creates_in_any_company_reads_updates_patches_and_deletes_drivers()
    {
        var admin = await _app.LoginAsync();
        var vehicle = Vehicle("DR07");
        var foreign = Location(true);
        // The v2 create accepts vehicle links, or location ids directly, and the admin can create
        // drivers in another company's location.
        var created = await admin.PostAsJsonAsync(V2, new { Name = "Jo", Email = "jo@v2.test", Password = "p", Vehicles = Links(vehicle) });
        Assert.Equal(Created, created.StatusCode);
        var id = (int)(await PelraRioApp.ReadAsync(created))["id"]!;
        var elsewhere = await admin.PostAsJsonAsync(V2, new { Name = "Kim", Email = "kim@v2.test", IW8LocationsIds = new[] { foreign.Id } });
        Assert.Equal(Created, elsewhere.StatusCode);

        // The companyId filter narrows the search, which ignores case, but the admin also finds
        // the driver without it.
        var found = await OkAsync(admin, $"{V2}?companyId={foreign.CompanyId}&search=KIM");
        Assert.Equal("kim@v2.test", found["results"]![0]!["email"]!.ToString());
        Assert.Contains((await OkAsync(admin, $"{V2}?search=KIM"))["results"]!, driver => driver["email"]!.ToString() == "kim@v2.test");
        Assert.Equal("Jo", (await OkAsync(admin, $"{V2}/{id}"))["name"]!.ToString());
        // Vehicles alone at a location the driver has keep one location.
        await Is(OK, admin.PutAsJsonAsync($"{V2}/{id}", new { Name = "Jo", Email = "jo@v2.test", Password = "p", Vehicles = Links(vehicle) }));
        // A PUT with only vehicles leaves the driver with the single location of those vehicles
        // (1).
        Assert.Equal(1, (int)(await OkAsync(admin, $"{V2}/{id}"))["locations"]!.Single()["id"]!);

        // A PUT with IW8LocationsIds replaces the location set, leaving only the other company's
        // location.
        var put = await admin.PutAsJsonAsync($"{V2}/{id}", new { Name = "Jo B", Email = "jo@v2.test", Password = "q", IW8LocationsIds = new[] { foreign.Id } });
        Assert.Equal(OK, put.StatusCode);
        Assert.Equal(foreign.Id, (int)(await OkAsync(admin, $"{V2}/{id}"))["locations"]!.Single()["id"]!);

        var patch = await admin.PatchAsync($"{V2}/{id}", JsonContent.Create(new[] { new { op = "replace", path = "/RegNo", value = "JB1" } }));
        Assert.Equal("JB1", (await PelraRioApp.ReadAsync(patch))["regNo"]!.ToString());
        // An unknown vehicle gives 400 on the v2 create as well.
        await Is(BadRequest, admin.PostAsJsonAsync(V2, new { Name = "X", Email = "x@v2.test", Vehicles = Links(9999) }));

        await Is(NoContent, admin.DeleteAsync($"{V2}/{id}"));
        await Is(NotFound, admin.GetAsync($"{V2}/{id}"));
    }

    [Fact]
    public async Task V2_company_administrator_reaches_only_its_own_locations_drivers()
    {
        var admin = await _app.LoginAsync();
        var yardDriver = await CreateAsync(admin, "lee@v2.test", Vehicle("DR08"));
        // A location in a new company, plus a clerk limited to it.
        var own = Location(true);
        var clerk = await ClerkAsync(own, "clerk2@haulage.test");

        // The clerk may create drivers at its own location but gets 403 for location 1, and its
        // listing holds only its own driver.
        await Is(Created, clerk.PostAsJsonAsync(V2, new { Name = "Max", Email = "max@v2.test", IW8LocationsIds = new[] { own.Id } }));
        await Is(Forbidden, clerk.PostAsJsonAsync(V2, new { Name = "Ned", Email = "ned@v2.test", IW8LocationsIds = new[] { 1 } }));
        var listed = (await OkAsync(clerk, V2))["results"]!;
        Assert.Equal("max@v2.test", listed.Single()["email"]!.ToString());

        // Asking for company 1, reading its driver or deleting that driver are all refused for the
        // clerk.
        await Is(Forbidden, clerk.GetAsync($"{V2}?companyId=1"));
        await Is(Forbidden, clerk.GetAsync($"{V2}/{yardDriver}"));
        await Is(Forbidden, clerk.DeleteAsync($"{V2}/{yardDriver}"));
    }

    [Fact]
    public async Task External_keys_are_created_listed_read_and_deleted()
    {
        var admin = await _app.LoginAsync();
        var id = await CreateAsync(admin, "ola@keys.test", Vehicle("DR09"));
        // An external application of company 1, whose generated Id is used in the key requests
        // below.
        var application = new IW8ExternalApplication { IW8CompanyID = 1, InstanceName = "Fleet app" };
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            ctx.IW8ExternalApplications.Add(application);
            ctx.SaveChanges();
        }
        var uri = $"{V2}/{id}/ExternalKeys";

        var created = await admin.PostAsJsonAsync(uri, new { ExternalApplicationID = application.Id, KeyName = "fleet-id", KeyValue = "F-77" });
        Assert.Equal(Created, created.StatusCode);
        var key = (await PelraRioApp.ReadAsync(created))["id"]!.ToString();
        // A second key name that differs only in case is refused with 400, and so is an unknown
        // application.
        await Is(BadRequest, admin.PostAsJsonAsync(uri, new { ExternalApplicationID = application.Id, KeyName = "FLEET-ID", KeyValue = "F-78" }));
        await Is(BadRequest, admin.PostAsJsonAsync(uri, new { ExternalApplicationID = Guid.NewGuid(), KeyName = "other", KeyValue = "1" }));

        // The applicationId filter counts the one key for its application and none for an unknown
        // one.
        Assert.Equal(1, (int)(await OkAsync(admin, $"{uri}?applicationId={application.Id}"))["metaData"]!["totalResults"]!);
        Assert.Equal(0, (int)(await OkAsync(admin, $"{uri}?applicationId={Guid.NewGuid()}"))["metaData"]!["totalResults"]!);
        Assert.Equal("F-77", (await OkAsync(admin, $"{uri}/{key}"))["keyValue"]!.ToString());
        // Key ids are GUIDs, so a non-GUID id gives 400.
        await Is(BadRequest, admin.GetAsync($"{uri}/not-a-guid"));

        // A clerk of another company cannot list this driver's keys.
        var clerk = await ClerkAsync(Location(true), "clerk3@haulage.test");
        await Is(Forbidden, clerk.GetAsync(uri));

        // Deleting the key gives 204, after which reading it gives 404.
        await Is(NoContent, admin.DeleteAsync($"{uri}/{key}"));
        await Is(NotFound, admin.GetAsync($"{uri}/{key}"));
    }
}
