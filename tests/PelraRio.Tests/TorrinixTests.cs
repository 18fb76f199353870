/*
 * Integration tests of the Torrinix partner API, called without logging in through a plain client
 * of the test application. The constructor seeds fixed rows once per fixture folder and keeps
 * their ids in static fields, so each test reads the same client, haulier, spare client, product
 * and ticket. Call sends each request with a JSON or form body, checks the status and, if asked,
 * the Location header, then parses the body, giving JSON null for an empty one. Many assertions
 * expect next ref numbers of one above the highest ref number present, so they depend on the
 * seeded ref numbers and on rows the tests create.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using static System.Net.HttpStatusCode;

namespace PelraRio.Tests;

/// <summary>The Torrinix partner API (no auth): clients, products, projects, vehicles, price lists, groups and tickets.</summary>
public class TorrinixTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// Base route; every test path is appended after a slash.
    /// </summary>
    private const string Api = "/api/torrinix/v1";
    private readonly HttpClient _c;
    /// <summary>
    /// Static because xUnit builds a new instance for each test, while Seed runs only once per
    /// fixture folder.
    /// </summary>
    private static int _client, _haulier, _spare, _product, _ticket;
    /// <summary>
    /// Holds the Folder of the fixture the rows were seeded for; a fixture with a different Folder
    /// seeds again.
    /// </summary>
    private static string? _seededFor;

    public TorrinixTests(PelraRioApp app)
    {
        // A plain client with no login, since this API needs no authentication.
        _c = app.CreateClient();
        // Seeded once per program (the tests of a class share one).
        if (_seededFor != app.Folder)
        {
            Seed();
            _seededFor = app.Folder;
        }
    }

    /// <summary>
    /// Client "Tor Client" (ref 50) with price list "Tor list" (ref 70: Gravel at 25), haulier "Tor Haulier" (51), a spare
    /// client (52), product Gravel (ref 60, unit price 10), project "Tor Project" (ref 80) of the client with the haulier
    /// and Gravel, and ticket 100 of department 1.
    /// </summary>
    private static void Seed()
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.Now;
        // Gravel's own price is 10; the client's list prices it at 25, and the tests check both
        // prices.
        var gravel = new Products { RefNo = 60, Name = "Gravel", CompanyId = 1, UnitId = 1, ProductGroupId = 1, ProductTypeId = 1, UnitPrice = 10, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        var list = new PriceLists { RefNo = 70, Name = "Tor list", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        // The detail points at Gravel by navigation, so Gravel is inserted with the list.
        list.PriceListDetails.Add(new PriceListDetails { Product = gravel, Value = 25, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        Clients NewClient(int refNo, string name) => new() { RefNo = refNo, Name = name, CompanyId = 1, ClientGroupId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        var (client, haulier, spare) = (NewClient(50, "Tor Client"), NewClient(51, "Tor Haulier"), NewClient(52, "Spare"));
        client.PriceList = list;
        // The project holds the client, haulier and Gravel by navigation, so adding it inserts
        // them and the client's list; only the spare client and the ticket need adding on their
        // own.
        ctx.Projects.Add(new Projects { RefNo = 80, Name = "Tor Project", Client = client, ProjectHaulier = haulier, Product = gravel, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        // Ticket 100 of department 1: new tickets in yard 1 are expected to be numbered 101.
        var order = new Orders { DepartmentId = 1, DepRunningNo = 100, Status = 1, S1DateTime = now, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        ctx.AddRange(spare, order);
        ctx.SaveChanges();
        (_client, _haulier, _spare, _product, _ticket) = (client.Id, haulier.Id, spare.Id, gravel.Id, order.Id);
    }

    private async Task<JToken> Call(HttpMethod method, string uri, HttpStatusCode status, object? body = null, string? location = null)
    {
        // A body that is already HttpContent, such as form data, is sent as it is; any other body
        // is sent as JSON, and null sends no content.
        var response = await _c.SendAsync(new HttpRequestMessage(method, $"{Api}/{uri}") { Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body)) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{method} {uri}: {response.StatusCode} {text}");
        // Only checks that the Location header contains the expected text, so the id at its end is
        // not checked.
        if (location != null)
            Assert.Contains(location, response.Headers.Location!.ToString());
        // Empty bodies become JSON null, because JToken.Parse throws on empty text.
        return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
    }

    private Task<JToken> Get(string uri, HttpStatusCode status = OK) => Call(HttpMethod.Get, uri, status);

    [Fact]
    public async Task Clients_are_created_listed_numbered_updated_and_deleted()
    {
        // The new client carries no group id, yet it is listed with the group "General".
        var made = await Call(HttpMethod.Post, "Clients/1", Created, new { RefNo = 900, Name = "New client", RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false }, "/Clients/query?id=");
        var id = (int)made["id"]!;
        var listed = (await Get($"Clients/1?clientid={id}")).Single();
        Assert.Equal(("New client", "General"), (listed["name"]!.ToString(), listed["accountGroup"]!.ToString()));
        // The query route for yard 1 shows the seeded client's list name.
        Assert.Equal("Tor list", (await Get($"Clients/query?yardid=1&clientid={_client}"))[0]!["priceListName"]!.ToString());
        // The highest client ref number is now 900, so the next is 901.
        Assert.Equal(901, (int)await Get("Clients/1/nextrefno"));

        // The update answers 201, as do the other updates of this API.
        await Call(HttpMethod.Put, $"Clients/1/{id}", Created, new { Id = id, RefNo = 900, Name = "Renamed client", RecordEdited = DateTime.Now });
        Assert.Equal("Renamed client", (await Get($"Clients/1?clientid={id}"))[0]!["name"]!.ToString());
        Assert.True((bool)(await Call(HttpMethod.Delete, $"Clients/1/{id}", OK))["recordDeleted"]!);
        // After the soft delete, listing the client by id gives 404 and not an empty list.
        await Get($"Clients/1?clientid={id}", NotFound);
        await Call(HttpMethod.Delete, "Clients/1/99999", NotFound);
    }

    [Fact]
    public async Task Products_are_priced_for_a_client_created_numbered_after_the_highest_ref_no_updated_and_deleted()
    {
        Assert.Equal(10m, (decimal)(await Get($"Products/1?productid={_product}"))[0]!["unitPrice"]!);
        // The same product is priced at 25 when a client id brings in that client's list.
        Assert.Equal(25m, (decimal)(await Get($"Products/1?productid={_product}&clientid={_client}"))[0]!["unitPrice"]!);

        // Made last with a low ref no: the next ref no still follows the highest one (60).
        var made = await Call(HttpMethod.Post, "Products/1", Created, new { RefNo = 5, Name = "Sand", UnitId = 1, ProductGroupId = 1, ProductTypeId = 1, UnitPrice = 3, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false }, "/Products/1?id=");
        var id = (int)made["id"]!;
        // 60 + 1, from Gravel's ref number, even though the product made last has ref 5.
        Assert.Equal(61, (int)await Get("Products/1/nextrefno"));

        await Call(HttpMethod.Put, $"Products/1/{id}", Created, new { RefNo = 5, Name = "Fine sand", UnitId = 1, ProductGroupId = 1, ProductTypeId = 1, UnitPrice = 4 }, $"/Products/1?id={id}");
        // The name filter matches "Fine sand" from the lower-case "fine".
        var listed = (await Get($"Products/1?name=fine")).Single();
        Assert.Equal(("Fine sand", 4m, "General"), (listed["name"]!.ToString(), (decimal)listed["unitPrice"]!, listed["productGroup"]!.ToString()));
        await Call(HttpMethod.Delete, $"Products/1/{id}", OK);
        Assert.Empty(await Get($"Products/1?productid={id}"));
    }

    [Fact]
    public async Task Projects_show_their_haulier_and_price_and_are_created_numbered_updated_and_deleted()
    {
        var listed = (await Get($"projects/1?clientid={_client}")).Single();
        // The listing joins the client and haulier names and prices the project's product from the
        // client's list (25).
        Assert.Equal(("Tor Project", "Tor Client", "Tor Haulier", 25m), (listed["name"]!.ToString(), listed["client_name"]!.ToString(), listed["hauler_name"]!.ToString(), (decimal)listed["productUnitPrice"]!));

        var made = await Call(HttpMethod.Post, "projects/1", Created, new { RefNo = 81, Name = "Harbour", ClientId = _spare, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false }, "/projects/1?id=");
        var id = (int)made["id"]!;
        // 81 + 1.
        Assert.Equal(82, (int)await Get("projects/1/nextrefno"));
        await Call(HttpMethod.Put, $"projects/1/{id}", Created, new { Id = id, RefNo = 81, Name = "Harbour wall", ClientId = _spare });
        Assert.Equal("Harbour wall", (await Get($"projects/1?clientid={_spare}")).Single()["name"]!.ToString());
        await Call(HttpMethod.Delete, $"projects/1/{id}", OK);
        // The deleted project no longer appears in the spare client's list.
        Assert.Empty(await Get($"projects/1?clientid={_spare}"));
    }

    [Fact]
    public async Task Vehicles_are_created_numbered_updated_and_deleted()
    {
        var made = await Call(HttpMethod.Post, "vehicles/1", Created, new { RefNo = 40, RegNo = "TX01", Name = "Tipper", OwnerId = _client, RecordCreated = DateTime.Now }, "/vehicles/1?id=");
        var id = (int)made["id"]!;
        // 40 + 1.
        Assert.Equal(41, (int)await Get("vehicles/1/nextrefno"));
        var put = await Call(HttpMethod.Put, $"vehicles/1/{id}", Created, new { Id = id, RefNo = 40, RegNo = "TX02", Name = "" });
        // The empty Name in the update leaves the stored name "Tipper", while the registration
        // number changes.
        Assert.Equal(("TX02", "Tipper"), (put["regNo"]!.ToString(), put["name"]!.ToString()));
        Assert.True((bool)(await Call(HttpMethod.Delete, $"vehicles/1/{id}", OK))["recordDeleted"]!);
        // An unknown vehicle id gives 404.
        await Call(HttpMethod.Delete, "vehicles/1/99999", NotFound);
    }

    [Fact]
    public async Task Price_lists_are_created_numbered_renamed_given_details_linked_unlinked_and_deleted()
    {
        var made = await Call(HttpMethod.Post, "pricelist/1", Created, new { RefNo = 71, Name = "Summer", RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false }, "/pricelist/1?id=");
        var id = (int)made["id"]!;
        // 71 + 1.
        Assert.Equal(72, (int)await Get("pricelist/1/nextrefno"));
        // Renaming uses the route without an id and answers with a pricelists array.
        var renamed = await Call(HttpMethod.Put, "pricelist/1", Created, new { Id = id, RefNo = 71, Name = "Summer B" }, "/pricelist/1");
        Assert.Equal("Summer B", renamed["pricelists"]![0]!["name"]!.ToString());

        // New details, and the list becomes the spare client's: Gravel is priced from it.
        var detailed = await Call(HttpMethod.Put, $"pricelist/1/{id}?clientid={_spare}", Created, new[] { new { ProductId = _product, Value = 30, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false } });
        var detail = (int)detailed["pricelists"]![0]!["priceListDetails"]![0]!["id"]!;
        Assert.Equal(30m, (decimal)(await Get($"Products/1?productid={_product}&clientid={_spare}"))[0]!["unitPrice"]!);
        Assert.Equal("Summer B", (await Get($"Clients/1?clientid={_spare}"))[0]!["priceListName"]!.ToString());

        // With the list linked to the spare client, this call leaves the client with no list, so
        // the list name shown is empty.
        await Call(HttpMethod.Get, $"pricelist/1/link/{id}?clientid={_spare}", OK);
        Assert.Equal("", (await Get($"Clients/1?clientid={_spare}"))[0]!["priceListName"]!.ToString());
        // Without a client id the link route gives 404.
        await Call(HttpMethod.Get, $"pricelist/1/link/{id}", NotFound);

        // With detailid, only that detail is deleted, and the response is the flagged detail.
        Assert.True((bool)(await Call(HttpMethod.Delete, $"pricelist/1/{id}?detailid={detail}", OK))["recordDeleted"]!);
        await Call(HttpMethod.Delete, $"pricelist/1/{id}", OK);
        Assert.Empty(await Get($"pricelist/1?pricelistid={id}"));
        // Once the new list is gone, only the seeded list is left.
        Assert.Equal("Tor list", (await Get("pricelist/1")).Single()["name"]!.ToString());
    }

    [Theory]
    [InlineData("accountgroups")]
    [InlineData("productgroups")]
    [InlineData("producttypes")]
    public async Task Groups_and_types_are_listed_and_numbered(string table)
    {
        // Each of these tables holds a single "General" row, so the next ref number is 2.
        Assert.Equal("General", (await Get($"{table}/1")).Single()["name"]!.ToString());
        Assert.Equal(2, (int)await Get($"{table}/1/nextrefno"));
    }

    [Fact]
    public async Task Tickets_are_created_updated_and_deleted_one_or_all_of_a_yard()
    {
        // A form body; the indexed keys OrderLines[0].ProductId and so on fill the first order
        // line of the ticket.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["yardid"] = "1", ["ClientId"] = $"{_client}", ["HaulierId"] = $"{_haulier}", ["VehicleRegNo"] = "TX09",
            ["OrderLines[0].ProductId"] = $"{_product}", ["OrderLines[0].S1Weight"] = "20000", ["OrderLines[0].S2Weight"] = "8000",
        });
        // The created tickets are returned under newOrders; exactly one is expected here.
        var made = (await Call(HttpMethod.Post, "tickets", Created, form, "/api/torrinix/v1/tickets"))["newOrders"]!.Single();
        // The ticket number follows the seeded ticket 100 of the same yard.
        Assert.Equal((101, "Tor Client", "Tor Haulier", "TX09"), ((int)made["ticketNumber"]!, made["clientName"]!.ToString(), made["haulerName"]!.ToString(), made["licensePlate"]!.ToString()));
        // 20000 − 8000 = 12000.
        Assert.Equal(("Gravel", 12000m), (made["ticketDetails"]!["productName"]!.ToString(), (decimal)made["ticketDetails"]!["netWeight"]!));
        var (id, line) = ((int)made["ticketId"]!, (int)made["ticketDetails"]!["id"]!);

        // Finished (status 2), with a new tare; the ticket keeps its number.
        var updated = (await Call(HttpMethod.Put, "tickets/1", Created, new { Id = id, Status = 2, ClientId = _client, VehicleRegNo = "TX09",
            OrderLines = new[] { new { Id = line, OrderId = id, ProductId = _product, S1Weight = 20000, S2Weight = 9000 } } }, "/api/torrinix/v1/tickets"))["data"]!.Single();
        Assert.Equal((101, 11000m), ((int)updated["ticketNumber"]!, (decimal)updated["ticketDetails"]!["netWeight"]!));
        // Status 2 sets the finished time.
        Assert.NotNull((string?)updated["finished"]);

        // Deletes the seeded ticket by id.
        Assert.True((bool)(await Call(HttpMethod.Delete, $"tickets/1/{_ticket}", OK))["recordDeleted"]!);
        await Call(HttpMethod.Delete, "tickets/1/99999", NotFound);
        // Without an id, every ticket of yard 1 is deleted.
        await Call(HttpMethod.Delete, "tickets/1", OK);
        using var ctx = ContextBuilder.CreateW8Context(1);
        // Every ticket and every order line in the context must be flagged as deleted, not only
        // this test's.
        Assert.All(ctx.Orders.ToList(), order => Assert.True(order.RecordDeleted));
        Assert.All(ctx.OrderLines.ToList(), orderLine => Assert.True(orderLine.RecordDeleted));
    }

    [Fact]
    public async Task A_ticket_update_that_finds_no_ticket_is_not_found()
        => await Call(HttpMethod.Put, "tickets/1", NotFound, new { Id = 99999, Status = 1, OrderLines = Array.Empty<object>() });
}
