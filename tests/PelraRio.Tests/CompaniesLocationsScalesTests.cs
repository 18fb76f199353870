/*
 * Checks the company, location, ticket summary, database structure upload, scale and news
 * endpoints end to end over HTTP, using a client logged in through the shared PelraRioApp fixture.
 * Some tests first write rows straight into the settings database or yard database 1 through
 * ContextBuilder, then read them back through the API. xUnit shares one fixture across every test
 * in the class, so data from one test is visible to the others. Assertions therefore use distinct
 * names, filtered queries or lower bounds, and rely on company 1 having the location "Yard 1".
 * Responses are parsed into JToken by PelraRioApp.ReadAsync and read with camel-cased property
 * names.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>Companies, locations (ticket summaries, database structures), scales and news.</summary>
public class CompaniesLocationsScalesTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Base route of the v2 location endpoints, used for plain listing, ticket summaries and
    /// structure uploads.
    /// </summary>
    private const string Locations = "/api/telretia/v2/Locations";
    private readonly PelraRioApp _app;

    public CompaniesLocationsScalesTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Asserts 200 before parsing, so an error status fails on the status rather than on the body;
    /// calls that expect an error status use the client directly instead.
    /// </summary>
    private static async Task<JToken> GetAsync(HttpClient client, string uri)
    {
        var response = await client.GetAsync(uri);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    [Fact]
    public async Task Companies_are_listed_read_created_updated_and_deleted()
    {
        var client = await _app.LoginAsync();
        // Only this company has API access, and the listing below must include it while leaving
        // out the second company.
        var created = await client.PostAsJsonAsync("/api/companies", new { Name = "Gravel Ltd", APIAccess = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (int)(await PelraRioApp.ReadAsync(created))["id"]!;
        var hidden = (int)(await PelraRioApp.ReadAsync(await client.PostAsJsonAsync("/api/companies", new { Name = "No API Ltd" })))["id"]!;

        // The plain company listing leaves out companies without API access, so the second id is
        // absent even though it exists.
        var listed = (await GetAsync(client, "/api/companies")).Select(company => (int)company["id"]!).ToList();
        Assert.Contains(id, listed);
        Assert.DoesNotContain(hidden, listed);

        // A PUT whose body Id matches the route gives 204, and the new name is visible on the next
        // read.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/companies/{id}", new { Id = id, Name = "Gravel plc", APIAccess = true })).StatusCode);
        Assert.Equal("Gravel plc", (await GetAsync(client, $"/api/companies/{id}"))["name"]!.ToString());
        // A body Id that differs from the route id gives 400 even though both companies exist.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/companies/{id}", new { Id = hidden, Name = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/companies/9999", new { Id = 9999, Name = "x" })).StatusCode);

        // The first delete gives 200; after that the company reads as 404 and a repeated delete is
        // also 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/companies/{hidden}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/companies/{hidden}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/companies/{hidden}")).StatusCode);
    }

    [Fact]
    public async Task V2_companies_are_searched_read_with_their_locations_and_updated()
    {
        var client = await _app.LoginAsync();
        await client.PostAsJsonAsync("/api/companies", new { Name = "Quarry One", APIAccess = true });
        await client.PostAsJsonAsync("/api/companies", new { Name = "Quarry Two", APIAccess = true });

        // The search ignores case, since "quarry" matches both companies. totalResults counts
        // every match (2) while page 2 of size 1 holds only the second one. Both names must stay
        // unique across the class for the count to hold.
        var page = await GetAsync(client, "/api/telretia/v2/IW8Companies?search=quarry&pageSize=1&page=2");
        Assert.Equal(2, (int)page["metaData"]!["totalResults"]!);
        Assert.Equal("Quarry Two", page["results"]![0]!["name"]!.ToString());

        var company = await GetAsync(client, "/api/telretia/v2/IW8Companies/1");
        Assert.Equal("Yard 1", company["locations"]![0]!["name"]!.ToString());

        var id = (int)page["results"]![0]!["id"]!;
        // Unlike the v1 PUT, the v2 PUT returns the updated company in its body, so apiAccess can
        // be read straight from the response.
        var updated = await client.PutAsJsonAsync($"/api/telretia/v2/IW8Companies/{id}", new { Name = "Quarry Three", APIAccess = false });
        Assert.False((bool)(await PelraRioApp.ReadAsync(updated))["apiAccess"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/telretia/v2/IW8Companies/9999")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/telretia/v2/IW8Companies/9999", new { Name = "Nobody Ltd" })).StatusCode);
    }

    [Fact]
    public async Task Locations_are_those_of_the_session_unless_an_employee_asks_for_all()
    {
        // Seeds a company with two locations that the logged-in user has no link to, so they only
        // show up with showAll.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var company = new IW8Companies { Name = "Sand Ltd", RecordCreated = DateTime.UtcNow };
            ctx.IW8Locations.AddRange(new IW8Locations { Company = company, Name = "Sand North", RefNo = 1, RecordCreated = DateTime.UtcNow },
                new IW8Locations { Company = company, Name = "Sand South", RefNo = 2, RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        // Without showAll only the session's own locations come back: exactly one, "Yard 1", and
        // recordsReturned agrees.
        var own = await GetAsync(client, Locations);
        Assert.Equal("Yard 1", Assert.Single(own["results"]!)["name"]!.ToString());
        Assert.Equal(1, (int)own["metaData"]!["recordsReturned"]!);
        // With showAll and a search, both seeded locations are expected in this order, North
        // before South.
        var all = await GetAsync(client, $"{Locations}?showAll=true&search=sand");
        Assert.Equal(new[] { "Sand North", "Sand South" }, all["results"]!.Select(location => location["name"]!.ToString()));

        // A single location is returned with its owning company nested inside it.
        Assert.Equal(1, (int)(await GetAsync(client, $"{Locations}/1"))["company"]!["id"]!);
    }

    /// <summary>
    /// Builds a department 1 order whose second weighing is one hour after the first. Delivery
    /// date, vehicle, deletion flag and user are optional; status 2 is the finished state counted
    /// by default in the summaries below.
    /// </summary>
    private static Orders Ticket(int status, string start, string? delivery = null, int? vehicle = null, bool deleted = false, int? user = null) => new()
    {
        DepartmentId = 1, Status = status, S1DateTime = DateTime.Parse(start), S2DateTime = DateTime.Parse(start).AddHours(1),
        DeliveryDate = delivery == null ? null : DateTime.Parse(delivery), VehicleId = vehicle, RecordDeleted = deleted, UserId = user,
        RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow,
    };

    [Fact]
    public async Task Ticket_summaries_count_finished_tickets_by_their_date_user_and_status()
    {
        using (var yard = ContextBuilder.CreateW8Context(1))
        {
            var group = new VehicleGroups { Name = "Lorries", CompanyId = 1, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow };
            var vehicle = new Vehicles { RegNo = "TS01", CompanyId = 1, VehicleGroup = group, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow };
            yard.Vehicles.Add(vehicle);
            yard.SaveChanges();
            // Single throws unless the yard has exactly one user. This ticket is the only one with
            // a vehicle and a user.
            var weighed = Ticket(2, "2024-03-10 08:00", vehicle: vehicle.Id, user: yard.Users.Single().Id);
            // The order line's two weighings are five minutes apart, which becomes the "00:05:00"
            // elapsed time, and its scale id matches the scale registered below.
            weighed.OrderLines.Add(new OrderLines { S1ScaleId = "NORTHSCALE", S1DateTime = DateTime.Parse("2024-03-10 08:00"), S2DateTime = DateTime.Parse("2024-03-10 08:05"), RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow });
            // Delivered in May: counted then, whatever its weighing date.
            yard.Orders.AddRange(weighed, Ticket(2, "2024-03-11 08:00", delivery: "2024-05-01"), Ticket(1, "2024-03-12 08:00"), Ticket(2, "2024-03-13 08:00", deleted: true));
            yard.SaveChanges();
        }
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // Registers the order line's scale for company 1, location 1, so the per-location
            // summary can show its name.
            ctx.IW8Scales.Add(new IW8Scales { CompanyId = 1, LocationId = 1, ScaleId = "NORTHSCALE", Name = "North bridge", RecordCreated = DateTime.UtcNow });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        // A window covering the whole of March.
        const string march = "startDate=2024-03-01&endDate=2024-03-31";

        // The summary without a location returns an array; this reads the ticket count of its
        // first element.
        async Task<int> CountAsync(string query) => (int)(await GetAsync(client, $"{Locations}/TicketSummary?{query}"))[0]!["totalTicketCount"]!;
        var all = (await GetAsync(client, $"{Locations}/TicketSummary?{march}"))[0]!;
        // In March only the weighed ticket counts: the delivered ticket falls in May, the status 1
        // ticket is not finished, and the deleted one is skipped. That gives 1 ticket and 1
        // vehicle, and elapsed time stays empty without ticket details.
        Assert.Equal((1, 1, ""), ((int)all["totalTicketCount"]!, (int)all["totalVehiclesWeighed"]!, all["totalWeighingTimeElapsed"]!.ToString()));
        // showDeleted adds the deleted status 2 March ticket, giving 2.
        Assert.Equal(2, await CountAsync($"{march}&showDeleted=true"));
        // With no dates there is no window, so the weighed and May-delivered tickets both count
        // (2). The status 1 and deleted tickets are still left out.
        Assert.Equal(2, await CountAsync(""));
        // Only the weighed ticket carries the yard user, so filtering by that user's name counts
        // 1.
        Assert.Equal(1, await CountAsync("userName=admin"));
        Assert.Equal(0, await CountAsync("userName=nobody"));

        // With details the elapsed time is summed from the order line (08:00 to 08:05), and only
        // the one counted ticket is listed.
        var details = (await GetAsync(client, $"{Locations}/TicketSummary?{march}&includeTicketDetails=true"))[0]!;
        Assert.Equal("00:05:00", details["totalWeighingTimeElapsed"]!.ToString());
        Assert.Single(details["tickets"]!);

        // The per-location summary is a single object rather than an array, and each order line's
        // scale id is resolved to the registered scale name.
        var yardSummary = await GetAsync(client, $"{Locations}/1/TicketSummary?{march}");
        Assert.Equal("North bridge", yardSummary["tickets"]![0]!["orderLines"]![0]!["s1_ScaleDetails"]!["scaleName"]!.ToString());
        // ticketStatus=1 swaps the finished tickets for the single status 1 ticket.
        Assert.Equal(1, (int)(await GetAsync(client, $"{Locations}/1/TicketSummary?{march}&ticketStatus=1"))["tickets"]!.Single()["status"]!);
        Assert.Equal(0, (int)(await GetAsync(client, $"{Locations}/1/TicketSummary?userName=nobody"))["totalTicketCount"]!);
        Assert.Equal(0, (int)(await GetAsync(client, $"{Locations}/1/TicketSummary?departmentId=99"))["totalTicketCount"]!);
    }

    /// <summary>
    /// Sends the XSD text as the multipart file field "dbStructure" and returns only the status.
    /// The query is appended as it is, so it must begin with "?".
    /// </summary>
    private static async Task<HttpStatusCode> UploadAsync(HttpClient client, string xsd, string query = "", int yard = 1)
    {
        var form = new MultipartFormDataContent { { new StringContent(xsd), "dbStructure", "DbStructure.xsd" } };
        return (await client.PostAsync($"{Locations}/{yard}/dbstructure{query}", form)).StatusCode;
    }

    [Fact]
    public async Task A_yard_structure_is_kept_only_where_it_differs_from_the_default_of_its_version()
    {
        // Default structures are named by version and the yard's own copy by location (L1), all
        // under RunTime/DbStructures in the working directory.
        var folder = Path.Combine(Directory.GetCurrentDirectory(), "RunTime", "DbStructures");
        var yardFile = Path.Combine(folder, "DbStructure_L1.xsd");
        var standard = File.ReadAllText(Path.Combine(folder, "DbStructure_6.22.08.xsd"));
        var client = await _app.LoginAsync();

        // Renaming one element makes the upload differ from the 6.22.08 default, so it is stored
        // as the yard's own file (201).
        Assert.Equal(HttpStatusCode.Created, await UploadAsync(client, standard.Replace("\"Notes2\"", "\"Notes9\"")));
        Assert.True(File.Exists(yardFile));
        // An upload identical to the default gives 204 and removes the yard file.
        Assert.Equal(HttpStatusCode.NoContent, await UploadAsync(client, standard));
        Assert.False(File.Exists(yardFile));

        // Another version than the yard database's is kept as it is; a new default of that version
        // then replaces the yard's identical copy.
        var newer = standard.Replace("Version=6.22.08", "Version=9.99.99");
        Assert.Equal(HttpStatusCode.Created, await UploadAsync(client, newer));
        Assert.True(File.Exists(yardFile));
        Assert.Equal(HttpStatusCode.Created, await UploadAsync(client, newer, "?useAsDefault=true"));
        // Removes the new default so the folder is back to the shipped default for later runs; the
        // yard file is already gone because it matched that default.
        File.Delete(Path.Combine(folder, "DbStructure_9.99.99.xsd"));
        Assert.False(File.Exists(yardFile));

        // A version containing path segments is refused with 400 when it would become a default
        // file name.
        Assert.Equal(HttpStatusCode.BadRequest, await UploadAsync(client, standard.Replace("Version=6.22.08", "Version=/../../x"), "?useAsDefault=true"));
        // A yard the session cannot reach gives 403 before anything is stored.
        Assert.Equal(HttpStatusCode.Forbidden, await UploadAsync(client, standard, yard: 9999));
    }

    [Fact]
    public async Task Scales_are_kept_per_company_and_read_per_yard()
    {
        var client = await _app.LoginAsync();
        // A scale can be tied either to a settings location (IW8LocationId) or to a yard location
        // (W8LocationId); an unknown yard location gives 400.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/1/scales", new { IW8CompanyId = 1, IW8LocationId = 1, ScaleId = "WEST", Name = "West bridge", Unit = "kg", Weight = 10.5 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/1/scales", new { IW8CompanyId = 1, W8LocationId = 1, ScaleId = "EAST", Name = "East bridge", Unit = "kg" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/1/scales", new { IW8CompanyId = 1, W8LocationId = 99, ScaleId = "LOST" })).StatusCode);
        // A client without a login gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().DeleteAsync("/api/1/scales/WEST")).StatusCode);

        Assert.Equal("West bridge", Assert.Single(await GetAsync(client, "/api/1/scales?scaleid=WEST"))["name"]!.ToString());
        // Only a lower bound is checked because the ticket summary test also adds a scale at
        // location 1.
        var page = await GetAsync(client, "/api/1/scales?locationId=1&page=1&pageSize=1");
        Assert.True((int)page["metaData"]!["totalResults"]! >= 2);
        // PUT changes unit, weight and status; an unknown scale id gives 404.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/1/scales/EAST", new { ScaleId = "EAST", Unit = "t", Weight = 2, Status = "Busy" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/1/scales/NORTH", new { ScaleId = "NORTH", Unit = "t" })).StatusCode);
        var east = await GetAsync(client, "/api/1/scales/EAST");
        // EAST was created with yard location 1 and is reported with yardid 1.
        Assert.Equal(("t", "Busy", 1), (east["unit"]!.ToString(), east["status"]!.ToString(), (int)east["yardid"]!));

        // The v2 name filter matches part of the name ("bridge").
        var v2 = await GetAsync(client, "/api/Scaleit/V2/1/Scales?name=bridge");
        Assert.Contains("West bridge", v2["results"]!.Select(scale => scale["name"]!.ToString()));
        // The v2 route finds a scale by scale id regardless of case ("west" finds WEST), and by
        // its numeric id on the next line.
        var west = await GetAsync(client, "/api/Scaleit/V2/1/Scales/west");
        Assert.Equal("WEST", (await GetAsync(client, $"/api/Scaleit/V2/1/Scales/{west["id"]}"))["scaleID"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Scaleit/V2/1/Scales/9999")).StatusCode);

        // Deleting gives 200 once; after that both reading and deleting give 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/1/scales/EAST")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/1/scales/EAST")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/1/scales/EAST")).StatusCode);
    }

    [Fact]
    public async Task News_is_listed_newest_first_and_searched()
    {
        // Two news items, the "Invoices" one a day newer than the other.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            ctx.IW8News.AddRange(new IW8News { Title = "Scales upgraded", Body = "New bridges", RefNo = 1, RecordCreated = DateTime.UtcNow.AddDays(-2) },
                new IW8News { Title = "Invoices", Body = "Version 3 is out", RefNo = 2, RecordCreated = DateTime.UtcNow.AddDays(-1) });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        // The newest item comes first, so page one of size 1 holds "Invoices", and totalResults
        // still counts both.
        var page = await GetAsync(client, "/api/scaleit/v2/IW8News?pageSize=1");
        Assert.Equal((2, "Invoices"), ((int)page["metaData"]!["totalResults"]!, page["results"]![0]!["title"]!.ToString()));
        // The search also looks in the body and ignores case: "BRIDGES" matches "New bridges".
        Assert.Equal("Scales upgraded", Assert.Single((await GetAsync(client, "/api/scaleit/v2/IW8News?search=BRIDGES"))["results"]!)["title"]!.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().GetAsync("/api/scaleit/v2/IW8News")).StatusCode);
    }
}
