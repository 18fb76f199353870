/*
 * Integration tests that drive the weighing-ticket HTTP API of a shared test application and check
 * the results both in the JSON responses and directly in the weighing database. Each test first
 * calls StartAsync, which logs in, stores the HTTP client in _c and seeds two products, a price
 * list and a client under a fresh reference number. Requests then go through Read, which asserts
 * the status and parses the body, or through Code, which returns only the status. Ticket and Line
 * build v1 ticket bodies, and Lines builds the v2 order-line route of a ticket. A test that
 * changes department 1, which every test uses, undoes the change in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using static System.Net.HttpStatusCode;

namespace PelraRio.Tests;

/// <summary>Weighing tickets (v1), their order lines (v2) with prices, and ticket and line media.</summary>
public class TicketsTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Base route of the v1 ticket API; POST, PUT, DELETE and the search all use this path, and the
    /// mobile endpoint appends /mobile.
    /// </summary>
    private const string V1 = "/api/telretia/v1/tickets/1";
    private readonly PelraRioApp _app;
    /// <summary>
    /// Null until StartAsync assigns it, so Get, Ticket and every other call through _c must come
    /// after StartAsync in each test.
    /// </summary>
    private HttpClient _c = null!;
    /// <summary>
    /// Static so the counter keeps rising across the separate class instances made for each test;
    /// the first StartAsync seeds with 301. Later code reads _refNo as the current test's number.
    /// </summary>
    private static int _refNo = 300;

    public TicketsTests(PelraRioApp app) => _app = app;

    /// <summary>Logs in; products "t" (40 a tonne) and "kg" (0.02 a kilogram); a client whose list has "t" at 50.</summary>
    private async Task<(int client, int perTonne, int perKg, int list)> StartAsync()
    {
        // The login comes first so that _c is ready before any seeding or request.
        _c = await _app.LoginAsync();
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.UtcNow;
        var refNo = ++_refNo;
        // Products differ only in name suffix, unit and unit price; CalcFormulaId 0 and
        // ProductGroupId 1 are shared, and group 1 is what the department list in the price-rule
        // test matches.
        Products Product(string name, int unitId, decimal price) => new() { RefNo = refNo, Name = $"{name} {refNo}", CompanyId = 1, UnitId = unitId, UnitPrice = price,
            CalcFormulaId = 0, ProductGroupId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        // Unit 1 is priced per tonne and unit 2 per kilogram, going by the tests: 40 a tonne
        // becomes 0.04 a kilogram on a line.
        var perTonne = Product("t", 1, 40);
        var perKg = Product("kg", 2, 0.02m);
        var list = new PriceLists { RefNo = refNo, Name = $"List {refNo}", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        // The detail reaches perTonne only through its navigation property, and the client reaches
        // the list, so adding the client inserts the list, the detail and perTonne; only perKg
        // needs adding on its own.
        list.PriceListDetails.Add(new PriceListDetails { Product = perTonne, Value = 50, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        var client = new Clients { RefNo = refNo, Name = $"Client {refNo}", CompanyId = 1, PriceList = list, ClientGroupId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        ctx.AddRange(perKg, client);
        ctx.SaveChanges();
        // The ids are generated by SaveChanges and are only valid after it.
        return (client.Id, perTonne.Id, perKg.Id, list.Id);
    }

    private static async Task<JToken> Read(Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        // The body is read before the status is checked so that a failed assertion shows it; a
        // body that is not JSON, an empty one included, makes JToken.Parse throw.
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{response.StatusCode}: {body}");
        return JToken.Parse(body);
    }

    private Task<JToken> Get(string url) => Read(_c.GetAsync(url), OK);
    /// <summary>
    /// Returns only the status, for responses whose body is empty or not checked.
    /// </summary>
    private static async Task<HttpStatusCode> Code(Task<HttpResponseMessage> call) => (await call).StatusCode;

    /// <summary>A net-weight order line priced from the lists; more fields as pairs.</summary>
    private static Dictionary<string, object> Line(int product, decimal s1, decimal s2, params (string, object)[] more)
    {
        // Keys are the request property names. The net weight is the gap between S1Weight and
        // S2Weight in either order: 20000 and 8000 give 12000, and 1000 and 6000 give 5000.
        var line = new Dictionary<string, object> { ["ProductId"] = product, ["S1Weight"] = s1, ["S2Weight"] = s2, ["CalcFormula"] = 0, ["ManualUp"] = false };
        // Extra pairs are applied after the defaults, so a pair with the same key replaces the
        // default value.
        foreach (var (key, value) in more) line[key] = value;
        return line;
    }

    /// <summary>A ticket of department 1 made through v1 POST.</summary>
    private Task<JToken> Ticket(int status, int? client, params object[] lines)
        => Read(_c.PostAsJsonAsync(V1, new { DepartmentId = 1, ClientId = client, Status = status, S1DateTime = DateTime.UtcNow, OrderLines = lines }), Created);

    /// <summary>
    /// Reads the total from the paged response shape, which has metaData and results.
    /// </summary>
    private static int Total(JToken page) => (int)page["metaData"]!["totalResults"]!;
    /// <summary>
    /// The id is taken as object so that a JToken from a response can be passed directly.
    /// </summary>
    private static string Lines(object ticketId) => $"/api/Telretia/V2/1/Tickets/{ticketId}/OrderLines";

    [Fact]
    public async Task A_ticket_is_created_with_prices_from_the_price_list_and_units()
    {
        var rows = await StartAsync();
        // Status 2 is a finished ticket. DiscountType 0 with value 10 takes 10 percent off the
        // second line.
        var ticket = await Ticket(2, rows.client, Line(rows.perTonne, 20000, 8000), Line(rows.perKg, 1000, 6000, ("DiscountType", 0), ("DiscountValue", 10)));
        // 50 a tonne from the client's list is 0.05 a kilogram: 12000 kg cost 600; 5000 kg at 0.02 less 10% cost 90.
        Assert.Equal(new[] { 0.05m, 600m, 0.02m, 90m }, ticket["ticketDetails"]!.SelectMany(l => new[] { (decimal)l["productUnitPrice"]!, (decimal)l["netPrice"]! }));
        Assert.Equal(690m, (decimal)ticket["ticketNetPrice"]!);
        // Without a list the product's 40 a tonne is 0.04 a kilogram: 12000 kg cost 480.
        var own = (await Ticket(2, null, Line(rows.perTonne, 0, 12000)))["ticketDetails"]![0]!;
        Assert.Equal((0.04m, 480m), ((decimal)own["productUnitPrice"]!, (decimal)own["netPrice"]!));

        // An order line with an unknown product id makes the whole POST fail with 400.
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(V1, new { DepartmentId = 1, OrderLines = new[] { Line(9999, 1, 2) } })));
    }

    [Fact]
    public async Task Tickets_are_searched_by_status_client_ticket_and_page()
    {
        var rows = await StartAsync();
        // A finished ticket with one line, and an open ticket (status 1) with no lines, both for
        // this test's client.
        var finished = (int)(await Ticket(2, rows.client, Line(rows.perKg, 0, 100)))["ticketId"]!;
        var open = (int)(await Ticket(1, rows.client))["ticketId"]!;
        // Each search is restricted to this test's client so that tickets made by other tests do
        // not show up.
        async Task<int[]> Ids(string query) => (await Get($"{V1}?clientid={rows.client}{query}")).Select(t => (int)t["ticketId"]!).ToArray();

        // Finished tickets only, unless statuses are asked for; newest first.
        Assert.Equal(new[] { finished }, await Ids(""));
        Assert.Equal(new[] { open, finished }, await Ids("&status=1&status=2"));
        // The limit keeps only the newest match, which is the open ticket made second.
        Assert.Equal(new[] { open }, await Ids("&status=1&status=2&limit=1"));
        Assert.Equal(new[] { open }, await Ids($"&status=1&ticket={open}"));

        // altResponse=true switches to the paged shape. With newest first and one per page, page 2
        // holds the older finished ticket, while the total counts both.
        var page = await Get($"{V1}?clientid={rows.client}&status=1&status=2&page=2&pageSize=1&altResponse=true");
        Assert.Equal((2, 1, finished), (Total(page), (int)page["metaData"]!["recordsReturned"]!, (int)page["results"]![0]!["id"]!));
    }

    [Fact]
    public async Task A_ticket_is_updated_and_soft_deleted()
    {
        var rows = await StartAsync();
        // Open ticket, so the PUT below may still change its line and status.
        var ticket = await Ticket(1, rows.client, Line(rows.perKg, 0, 100));
        var id = (int)ticket["ticketId"]!;
        var lineId = (int)ticket["ticketDetails"]![0]!["id"]!;

        // The line's amount is its weight difference times its unit price: 500 kg at 0.02.
        var put = await Read(_c.PutAsJsonAsync(V1, new { Id = id, DepartmentId = 1, Status = 2, S1DateTime = DateTime.UtcNow,
            OrderLines = new[] { new { Id = lineId, OrderId = id, ProductId = rows.perKg, ProductUnitPrice = 0.02m, S1Weight = 100m, S2Weight = 600m } } }), OK);
        // 600 kg − 100 kg = 500 kg, and 500 × 0.02 = 10.
        Assert.Equal(10m, (decimal)put["orderLines"]![0]!["baseAmount"]!);
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var stored = ctx.Orders.Include(o => o.OrderLines).Single(o => o.Id == id); // the line is kept, with its new amount; lighter first, out
            // Setting status 2 also sets the finished time. Direction is false because the first
            // weight is the lighter one.
            Assert.Equal((2, 10m, true, false), (stored.Status, stored.OrderLines.Single().BaseAmount, stored.FinishedDateTime != null, stored.Direction));
        }
        // An unknown ticket id gives 404, while an unknown order line id on an existing ticket
        // gives 400.
        Assert.Equal(NotFound, await Code(_c.PutAsJsonAsync(V1, new { Id = 99999, DepartmentId = 1 })));
        Assert.Equal(BadRequest, await Code(_c.PutAsJsonAsync(V1, new { Id = id, DepartmentId = 1, OrderLines = new[] { new { Id = 99999 } } })));

        // The delete takes the id in a JSON body and answers with the row, which is flagged as
        // deleted and not removed.
        Assert.True((bool)(await Read(_c.SendAsync(new(HttpMethod.Delete, V1) { Content = JsonContent.Create(new { Id = id }) }), OK))["recordDeleted"]!);
        // The soft-deleted ticket is left out of the search.
        Assert.Empty(await Get($"{V1}?ticket={id}"));
    }

    [Fact]
    public async Task A_mobile_ticket_takes_the_vehicle_department_unit_and_price_structure()
    {
        var rows = await StartAsync();
        // The registration number is built from the client id so that it is distinct per test;
        // runningNo is filled in from the database below.
        var (regNo, runningNo) = ($"M{rows.client}", 0);
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var now = DateTime.UtcNow;
            // Without a known scale the weights are in pounds, unit 8 of the weighing system.
            ctx.Vehicles.Add(new Vehicles { RefNo = rows.client, RegNo = regNo, CompanyId = 1, VehicleGroupId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            // The client's list gets price structure "4", which the mobile ticket is expected to
            // copy.
            ctx.PriceLists.Find(rows.list)!.PriceStructure = "4";
            ctx.SaveChanges();
            // Read before the mobile POST so the next ticket's running number can be expected as
            // this value plus one.
            runningNo = ctx.Departments.Find(1)!.LastRunningNo!.Value;
        }

        // The registration number is sent in lower case and still finds the vehicle; no department
        // is sent, yet the ticket reports department 1.
        var ticket = await Read(_c.PostAsJsonAsync($"{V1}/mobile", new { ClientId = rows.client, VehicleRegNo = regNo.ToLower(), ProductId = rows.perKg, S1Weight = 4000, S2Weight = 2000 }), Created);
        var line = ticket["orderLines"]![0]!;
        // 4000 lb and 2000 lb are 1814.36948 kg and 907.18474 kg; the net 907.18474 kg at 0.02 a kilogram, 18.1436948.
        Assert.Equal((1, runningNo + 1, "4", regNo, rows.client), ((int)ticket["departmentId"]!, (int)ticket["depRunningNo"]!, ticket["priceStructure"]!.ToString(), ticket["vehicle"]!["regNo"]!.ToString(), (int)ticket["client"]!["id"]!));
        // Rounding to 4 places turns 18.1436948 into 18.1437.
        Assert.Equal((1814.36948m, 907.18474m, 18.1437m), ((decimal)line["s1Weight"]!, (decimal)line["s2Weight"]!, Math.Round((decimal)line["baseAmount"]!, 4)));
        // Sent as order lines, the weights are converted alike; the vehicle's last card gives the department and its list's price structure.
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var now = DateTime.UtcNow;
            // A second department with its own list of price structure "5", reached only through
            // the card below.
            var department = new Departments { RefNo = rows.client, Name = "Cards", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false,
                PriceList = new PriceLists { RefNo = rows.client, Name = "Cards", CompanyId = 1, PriceStructure = "5", RecordCreated = now, RecordEdited = now, RecordDeleted = false } };
            // The card links the vehicle to the new department; this test expects the vehicle's
            // last card to decide the department and price structure.
            ctx.Cards.Add(new Cards { RefNo = rows.client, CompanyId = 1, Department = department, VehicleId = ctx.Vehicles.Single(v => v.RegNo == regNo).Id, RecordCreated = now, RecordEdited = now });
            ctx.SaveChanges();
        }
        // No client id and no top-level product: the product comes only from the order line, while
        // the weights are still given at ticket level.
        var listed = await Read(_c.PostAsJsonAsync($"{V1}/mobile", new { VehicleRegNo = regNo, OrderLines = new[] { new { ProductId = rows.perKg } }, S1Weight = 4000, S2Weight = 2000 }), Created);
        Assert.Equal((1814.36948m, "5"), ((decimal)listed["orderLines"]![0]!["s1Weight"]!, listed["priceStructure"]!.ToString()));

        // An unknown registration number makes the mobile POST fail with 400.
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync($"{V1}/mobile", new { VehicleRegNo = "none", ProductId = rows.perKg })));
    }

    [Fact]
    public async Task Order_lines_are_listed_added_fetched_replaced_patched_and_deleted_with_prices()
    {
        var rows = await StartAsync();
        // An open ticket without lines, so lines can be added to it.
        var ticketId = (int)(await Ticket(1, rows.client))["ticketId"]!;
        var url = Lines(ticketId);
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // The ticket's transport route has a stop without a client.
            var now = DateTime.UtcNow;
            // _refNo here is the number StartAsync just used for this test.
            var route = new TransportRoutes { RefNo = _refNo, Name = "Route", CompanyId = 1, RecordCreated = now, RecordEdited = now };
            // The stop has no client set, which the line POST below must cope with.
            route.TransportRouteDetails.Add(new TransportRouteDetails { RouteOrder = 1, RecordCreated = now, RecordEdited = now });
            ctx.Orders.Find(ticketId)!.TransportRoute = route;
            ctx.SaveChanges();
        }

        // A new line takes its product's details and is priced from the client's list: 4000 kg at 0.05.
        var added = await Read(_c.PostAsJsonAsync(url, Line(rows.perTonne, 1000, 5000)), OK);
        var id = (int)added["id"]!;
        // 5000 − 1000 = 4000 kg at 50 a tonne (0.05 a kilogram) from the client's list gives 200.
        Assert.Equal(($"t {_refNo}", 200m, 0.05m), (added["productName"]!.ToString(), (decimal)added["baseAmount"]!, (decimal)added["productUnitPrice"]!));
        // The response is not checked; this second line only makes the list total 2.
        await _c.PostAsJsonAsync(url, Line(rows.perKg, 0, 100));
        Assert.Equal(2, Total(await Get(url)));
        Assert.Equal(200m, (decimal)(await Get($"{url}/{id}"))["baseAmount"]!);

        // Replaced by a per-kilogram line at 0.02 less 0.005: 2000 kg cost 30; patched to 1000 kg, 15.
        var put = await Read(_c.PutAsJsonAsync($"{url}/{id}", Line(rows.perKg, 1000, 3000, ("DiscountType", 1), ("DiscountValue", 0.005m))), OK);
        Assert.Equal((rows.perKg, 30m), ((int)put["productId"]!, (decimal)put["baseAmount"]!));
        // The JSON patch sets S2Weight to 2000, and with recalculatePrices=true the amount becomes
        // 1000 × 0.015 = 15.
        Assert.Equal(15m, (decimal)(await Read(_c.PatchAsync($"{url}/{id}?recalculatePrices=true", new StringContent("[{'op':'replace','path':'/S2Weight','value':2000}]", Encoding.UTF8, "application/json-patch+json")), OK))["baseAmount"]!);

        // The line is removed, so fetching it afterwards gives 404.
        Assert.Equal(NoContent, await Code(_c.DeleteAsync($"{url}/{id}")));
        Assert.Equal(NotFound, await Code(_c.GetAsync($"{url}/{id}")));

        // A finished ticket's lines can't be changed.
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(Lines((await Ticket(2, null))["ticketId"]!), Line(rows.perKg, 0, 1))));
    }

    [Fact]
    public async Task Price_rules_list_precedence_discounts_manual_price_and_surcharge()
    {
        var rows = await StartAsync();
        Products surcharge;
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // The department's list prices group 1 at 30 a tonne; the client's list comes first.
            var now = DateTime.UtcNow;
            // The list's RefNo is taken from the client's list id so that it is distinct per test.
            var list = new PriceLists { RefNo = rows.list, Name = "Department", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
            list.PriceListDetails.Add(new PriceListDetails { ProductGroupId = 1, Value = 30, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            ctx.Departments.Find(1)!.PriceList = list;
            // With no product group, the per-kilogram product no longer matches the group-1 row of
            // the department list, so it falls back to its own price.
            ctx.Products.Find(rows.perKg)!.ProductGroupId = null;
            // A surcharge product: a percentage (2) of the ticket's own-goods lines.
            ctx.Products.Add(surcharge = new Products { RefNo = rows.list, Name = "Surcharge", Category = 1, CalcFormulaId = 9, UnitPrice = 2, CompanyId = 1, UnitId = 2,
                RecordCreated = now, RecordEdited = now, RecordDeleted = false });
            ctx.SaveChanges();
        }
        // Department 1 is shared by every test, so its list is unlinked in finally even when an
        // assertion fails.
        try
        {
            var url = Lines((await Ticket(1, rows.client))["ticketId"]!);
            var noClient = Lines((await Ticket(1, null))["ticketId"]!);
            // Posts a line to the given ticket and returns the line's amount.
            async Task<decimal> Price(string lines, Dictionary<string, object> line) => (decimal)(await Read(_c.PostAsJsonAsync(lines, line), OK))["baseAmount"]!;

            // 10000 kg at the client list's 50 a tonne is 500; the client list beats the
            // department list.
            Assert.Equal(500m, await Price(url, Line(rows.perTonne, 0, 10000)));      // client list: 10000 kg at 0.05
            // With no client, the department's group price of 30 a tonne applies: 10000 × 0.03 =
            // 300.
            Assert.Equal(300m, await Price(noClient, Line(rows.perTonne, 0, 10000))); // department list: at 0.03
            // 10 percent off 500 gives 450.
            Assert.Equal(450m, await Price(url, Line(rows.perTonne, 0, 10000, ("DiscountType", 0), ("DiscountValue", 10))));
            // 10000 × 0.02 = 200.
            Assert.Equal(200m, await Price(url, Line(rows.perKg, 0, 10000)));         // no list row: the product's 0.02
            // ManualUp keeps the price sent with the line: 10000 × 0.07 = 700.
            Assert.Equal(700m, await Price(url, Line(rows.perKg, 0, 10000, ("ManualUp", true), ("ProductUnitPrice", 0.07m))));
            // 2% of the own-goods lines (500 + 450 + 200 + 700) = 37.
            Assert.Equal(37m, await Price(url, Line(surcharge.Id, 0, 0)));
        }
        finally
        {
            using var ctx = ContextBuilder.CreateW8Context(1);
            // Only the link is cleared; the department list row stays in the database.
            ctx.Departments.Find(1)!.PriceListId = null;
            ctx.SaveChanges();
        }
    }

    [Fact]
    public async Task Ticket_and_line_media_are_listed_and_deleted()
    {
        var rows = await StartAsync();
        var ticket = await Ticket(1, null, Line(rows.perKg, 0, 1));
        var (id, lineId) = ((int)ticket["ticketId"]!, (int)ticket["ticketDetails"]![0]!["id"]!);
        int photo;
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var now = DateTime.UtcNow;
            // Ticket media are tied to the ticket by RelateType "Weighing" and the ticket id as a
            // string; one of the three images is already flagged as deleted.
            Media Image(string name, bool deleted) => new() { RelateType = "Weighing", RelateId = id.ToString(), Media1 = name, RecordCreated = now, RecordEdited = now, RecordDeleted = deleted };
            ctx.Media.AddRange(Image("front.jpg", false), Image("back.jpg", false), Image("old.jpg", true));
            var media = ctx.OrderLineMedia.Add(new() { OrderLineId = lineId, MediaPath = "line.jpg", MediaDate = now, RecordCreated = now, RecordEdited = now }).Entity;
            ctx.SaveChanges();
            photo = media.Id;
        }
        // The same ticket media are reached through two routes: the v2 route answers in the paged
        // shape and the v1 route with a plain array.
        var (v2, v1) = ($"/api/Telretia/v2/1/Tickets/{id}/Media", $"/api/Scaleit/v1/Tickets/1/{id}/Media");

        // Only the two images that are not deleted are counted.
        Assert.Equal(2, Total(await Get(v2)));
        Assert.Equal(2, (await Get(v1)).Count());
        // v1 delete flags the row whose file name matches, ignoring case.
        Assert.Equal(NoContent, await Code(_c.DeleteAsync($"{v1}/FRONT")));
        // After the delete, one image is left in the normal listing, and showDeleted lists all
        // three.
        Assert.Equal((1, 3), (Total(await Get($"{v1}?page=1&pageSize=5")), Total(await Get($"{v1}?page=0&pageSize=5&showDeleted=true"))));
        // The image is already flagged, so a second delete by the same name finds nothing.
        Assert.Equal(NotFound, await Code(_c.DeleteAsync($"{v1}/front")));

        // Deleted media is shown only to a role that may delete media.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // The role has a default permission and a lower override for the Media table, which is
            // what limits this user's access to deleted media.
            var role = "{\"PermissionName\":\"Viewer\",\"DefaultPermission\":15,\"TableOverrides\":[{\"TableName\":\"Media\",\"Permissions\":4}]}";
            ctx.IW8Users.Add(new IW8Users { Email = $"viewer{id}@tickets.test", Password = "pw", CompanyId = 9999, RecordCreated = DateTime.UtcNow,
                UserSettings = new List<IW8UserSettings> { new() { RecordCreated = DateTime.UtcNow } },
                Locations = new List<IW8UserLocations> { new() { LocationId = 1, AccountPermissions = role, RecordCreated = DateTime.UtcNow } } });
            ctx.SaveChanges();
        }
        var viewer = await _app.LoginAsync($"viewer{id}@tickets.test", "pw");
        // The viewer may list media and sees only back.jpg, since front.jpg was flagged above.
        Assert.Equal(1, Total(await Read(viewer.GetAsync(v2), OK)));
        Assert.Equal(Forbidden, await Code(viewer.GetAsync($"{v2}?showDeleted=true")));
        Assert.Equal(Forbidden, await Code(viewer.GetAsync($"{v1}?showDeleted=true")));

        var lineMedia = $"{Lines(id)}/Media";
        Assert.Equal("line.jpg", (await Get(lineMedia))["results"]![0]!["mediaPath"]!.ToString());
        // An unknown media id on an existing line gives 404.
        Assert.Equal(NotFound, await Code(_c.DeleteAsync($"{Lines(id)}/{lineId}/Media/99999")));
        Assert.Equal(NoContent, await Code(_c.DeleteAsync($"{Lines(id)}/{lineId}/Media/{photo}")));
        // After deleting the line's only image, its media list is empty.
        Assert.Equal(0, Total(await Get(lineMedia)));
    }
}
