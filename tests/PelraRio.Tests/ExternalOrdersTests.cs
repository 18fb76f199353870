/*
 * Drives the external orders API over HTTP against a host that also runs an in-process mail
 * endpoint. QuotesApp points the app's SendGrid:Host setting at that endpoint, and each mail it
 * receives is read back as JSON from a folder. The tests create products, orders, quotes, service
 * lines and invoices through the API, or write them straight into the yard database through Yard.
 * They then assert on response bodies, status codes and the mails. All tests share one fixture and
 * its databases, so each test either restores any setting it changes or reads mails relative to a
 * count taken first.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

using static PelraRio.Tests.PelraRioApp;

namespace PelraRio.Tests;

/// <summary>The program with the SendGrid stand-in started in-process; its mails land in Mails.</summary>
public class QuotesApp : PelraRioApp
{
    /// <summary>
    /// Set in ConfigureWebHost. It is null until the host is built.
    /// </summary>
    public string Mails = null!;
    private WebApplication _sendGrid = null!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        Mails = Path.Combine(Folder, "mails");
        // Port 0 lets the OS choose a free port. The real address is known only after StartAsync,
        // so Urls is read after the start.
        _sendGrid = SendGridStandIn.Program.Create(Mails, "http://127.0.0.1:0");
        _sendGrid.StartAsync().Wait();
        // Overrides the configured mail host, so every mail the app sends goes to the in-process
        // endpoint above.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?> { ["SendGrid:Host"] = _sendGrid.Urls.First() }));
    }

    /// <summary>
    /// Files are sorted by name so that repeated reads give a stable order. The quote test indexes
    /// into this array from a count it takes beforehand.
    /// </summary>
    public JObject[] ReadMails() => Directory.GetFiles(Mails).Order().Select(file => JObject.Parse(File.ReadAllText(file))).ToArray();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The mail endpoint is stopped after the app host, which was the one sending to it.
        _sendGrid.DisposeAsync().AsTask().Wait();
    }
}

/// <summary>v1 orders, v2 external orders and quotes with their service lines, invoice and support check, and the quote mails.</summary>
public class ExternalOrdersTests : IClassFixture<QuotesApp>
{
    /// <summary>
    /// Both bases put 1 in the route. A 99 there gives 404 in the support check test.
    /// </summary>
    private const string V1 = "/api/telretia/v1/orders", V2 = "/api/telretia/v2/1/ExternalOrders";
    private readonly QuotesApp _app;

    public ExternalOrdersTests(QuotesApp app) => _app = app;

    /// <summary>
    /// Both helpers pass the expected status to Json together with the response and return its
    /// parsed body.
    /// </summary>
    private static async Task<JToken> Get(HttpClient client, string url) => await Json(await client.GetAsync(url), OK);

    private static async Task<JToken> Create(HttpClient client, object body) => await Json(await client.PostAsJsonAsync(V2, body), Created);

    /// <summary>
    /// Creates a product with unit 1 and returns its id. The name "Product {refNo}" and the price
    /// are what the later assertions look for.
    /// </summary>
    private static async Task<int> Product(HttpClient client, int refNo, decimal price)
        => (int)(await Json(await client.PostAsJsonAsync("/api/telretia/v2/1/Products", new { RefNo = refNo, Name = $"Product {refNo}", UnitId = 1, UnitPrice = price }), Created))["id"]!;

    [Fact]
    public async Task V1_orders_are_created_listed_and_deleted()
    {
        var admin = await _app.LoginAsync();
        var created = await Json(await admin.PostAsJsonAsync($"{V1}/1", new { OrderNo = "V1-1", VehicleRegNo = "AB12CDE", ClientName = "Acme" }), Created);
        var id = (int)created["orderId"]!;
        Assert.True(id > 0);

        var listed = (JArray)await Get(admin, $"{V1}/1?regno=AB12CDE");
        Assert.Equal("V1-1", listed.Single()["orderNumber"]!.ToString());
        Assert.Equal(NoContent, (await admin.DeleteAsync($"{V1}/1/{id}")).StatusCode);
        // Deleting an id that does not exist gives 404, not NoContent.
        Assert.Equal(NotFound, (await admin.DeleteAsync($"{V1}/1/99999")).StatusCode);
    }

    [Fact]
    public async Task V2_orders_are_created_listed_read_replaced_patched_and_deleted()
    {
        var admin = await _app.LoginAsync();
        var product = await Product(admin, 300, 12);
        var created = await Create(admin, new { RecordType = "1", ProductId = product, VehicleRegNo = "XY99ZZZ", ClientName = "Bravo", ClientProjectAddress1 = "Pier 1", ClientProjectAddress2 = "Dock Rd" });
        var id = (int)created["id"]!;
        Assert.Equal("Product 300", created["product"]!["name"]!.ToString());
        // The response echoes the registration both as vehicleRegNo and as licensePlate.
        Assert.Equal(("XY99ZZZ", "XY99ZZZ", "Dock Rd"), (created["vehicleRegNo"]!.ToString(), created["licensePlate"]!.ToString(), created["clientProjectAddress2"]!.ToString()));

        // The filter is lower case but still finds "XY99ZZZ", so the match ignores case.
        var listed = await Get(admin, $"{V2}?vehicleRegNo=xy99zzz");
        Assert.Equal(id, (int)listed["results"]!.Single()["id"]!);
        Assert.Equal("Bravo", (await Get(admin, $"{V2}/{id}"))["clientName"]!.ToString());

        // The PUT reuses the order number from the create response. The reply gives the product as
        // a flat productName, not the nested object seen on create.
        var replaced = await Json(await admin.PutAsJsonAsync($"{V2}/{id}", new { RecordType = "1", OrderNo = created["orderNo"]!.ToString(), ProductId = product, ClientName = "Charlie" }), OK);
        Assert.Equal("Product 300", replaced["productName"]!.ToString());
        // A JSON Patch document: an array of op/path/value operations, here replacing
        // OrderComments only.
        var patch = JsonContent.Create(new[] { new { op = "replace", path = "/OrderComments", value = "Gate 2" } });
        Assert.Equal("Gate 2", (await Json(await admin.PatchAsync($"{V2}/{id}", patch), OK))["orderComments"]!.ToString());

        Assert.Equal(NoContent, (await admin.DeleteAsync($"{V2}/{id}")).StatusCode);
        Assert.Empty((await Get(admin, $"{V2}?vehicleRegNo=xy99zzz"))["results"]!);
        Assert.Equal(NotFound, (await admin.GetAsync($"{V2}/99999")).StatusCode);
    }

    [Fact]
    public async Task V1_lists_only_unprocessed_orders_and_v2_filters_by_status()
    {
        var admin = await _app.LoginAsync();
        var open = (int)(await Create(admin, new { VehicleRegNo = "ST1" }))["id"]!;
        var weighed = (int)(await Create(admin, new { VehicleRegNo = "ST1", Processed = ExternalOrderStatus.HasTicket }))["id"]!;
        await Create(admin, new { VehicleRegNo = "ST1", Processed = ExternalOrderStatus.Processed });

        // All three orders share ST1, but the v1 list returns only the one created without a
        // Processed value.
        Assert.Equal(open, (int)(await Get(admin, $"{V1}/1?regno=ST1")).Single()["orderID"]!);
        Assert.Equal(weighed, (int)(await Get(admin, $"{V2}?vehicleRegNo=ST1&status=HasTicket"))["results"]!.Single()["id"]!);
        // Repeating status acts as a multi-value filter. These three values together return all
        // three orders.
        Assert.Equal(3, (await Get(admin, $"{V2}?vehicleRegNo=ST1&status=0&status=1&status=2"))["results"]!.Count());
    }

    [Fact]
    public async Task A_new_order_number_follows_the_highest_numeric_one_and_a_taken_one_is_refused()
    {
        var admin = await _app.LoginAsync();
        await Create(admin, new { OrderNo = "5000", CompanyID = 1 });
        // A non-numeric number is passed over, so the next order number is 5001 after 5000, not
        // after 9999999.
        await Create(admin, new { OrderNo = "Z-9999999" });
        Assert.Equal("5001", (await Create(admin, new { }))["orderNo"]!.ToString());
        // Reusing 5000 for company 1 gives 400. The same number without CompanyID is created on
        // the next line, so the refusal depends on the company being given.
        Assert.Equal(BadRequest, (await admin.PostAsJsonAsync(V2, new { OrderNo = "5000", CompanyID = 1 })).StatusCode);
        await Create(admin, new { OrderNo = "5000" });
    }

    [Fact]
    public async Task Service_lines_are_added_changed_and_removed()
    {
        var admin = await _app.LoginAsync();
        var skip = await Product(admin, 400, 80);
        // The line gives only ProductId. The assertions show that the override price is taken from
        // the product's unit price of 80 and that the quantity defaults to 1.
        var order = await Create(admin, new { RecordType = "5", ServiceProducts = new[] { new { ProductId = skip } } });
        var id = (int)order["id"]!;
        var line = order["serviceProducts"]!.Single();
        Assert.Equal(80m, (decimal)line["unitPriceOverride"]!);
        Assert.Equal(1m, (decimal)line["quantity"]!);

        // Adding a line returns the whole order, now with two lines.
        var added = await Json(await admin.PostAsJsonAsync($"{V2}/{id}/ServiceProducts", new { ProductId = skip, ProductUnitPrice = 70, Quantity = 2 }), Created);
        Assert.Equal(2, added["serviceProducts"]!.Count());
        var lineId = (int)line["id"]!;
        var changed = await Json(await admin.PutAsJsonAsync($"{V2}/{id}/ServiceProducts/{lineId}", new { ProductId = skip, Quantity = 3 }), OK);
        Assert.Equal(3m, (decimal)changed["serviceProducts"]!.Single(l => (int)l["id"]! == lineId)["quantity"]!);
        var removed = await Json(await admin.DeleteAsync($"{V2}/{id}/ServiceProducts/{lineId}"), OK);
        Assert.DoesNotContain(lineId, removed["serviceProducts"]!.Select(l => (int)l["id"]!));
        // Removing the same line a second time gives 404.
        Assert.Equal(NotFound, (await admin.DeleteAsync($"{V2}/{id}/ServiceProducts/{lineId}")).StatusCode);
    }

    [Fact]
    public async Task An_order_shows_its_invoice()
    {
        var admin = await _app.LoginAsync();
        var id = (int)(await Create(admin, new { RecordType = "5" }))["id"]!;
        // The invoice route gives 404 until an invoice row points at the order.
        Assert.Equal(NotFound, (await admin.GetAsync($"{V2}/{id}/Invoice")).StatusCode);
        // Written straight into the yard database with ExternalOrderId set to the new order.
        Yard(ctx => ctx.Invoices.Add(new Invoices { InvoiceNumber = "INV-9", InvoiceAmount = 120, ExternalOrderId = id, PaymentType = "Cash", RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow }));

        var invoice = await Get(admin, $"{V2}/{id}/Invoice");
        Assert.Equal("INV-9", invoice["invoiceNumber"]!.ToString());
        Assert.Equal(id, (int)invoice["externalOrderID"]!);
    }

    [Fact]
    public async Task Quote_support_follows_the_yard_database_version()
    {
        var admin = await _app.LoginAsync();
        var check = await Get(admin, $"{V2}/Quotes/SupportCheck");
        Assert.True((bool)check["isSupported"]!);
        Assert.Equal("6.22.08", check["locationVersion"]!.ToString());

        // Lowering AppDBVersion below 6.22.08 flips isSupported to false.
        Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.22.06");
        try
        {
            check = await Get(admin, $"{V2}/Quotes/SupportCheck");
            Assert.False((bool)check["isSupported"]!);
        }
        finally
        {
            // Restored in finally because the other tests share this database and expect 6.22.08.
            Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.22.08");
        }
        Assert.Equal(NotFound, (await admin.GetAsync("/api/telretia/v2/99/ExternalOrders/Quotes/SupportCheck")).StatusCode);
    }

    [Fact]
    public async Task A_portal_quote_mails_the_departments_and_a_status_change_mails_the_client()
    {
        var admin = await _app.LoginAsync();
        // Gives the first department an address and turns on its notifications, so a portal quote
        // has somewhere to be mailed.
        Yard(ctx => { var d = ctx.Departments.First(); d.Email = "desk@yard.test"; d.UseEmailForNotifications = true; return 0; });
        var owner = (int)(await Json(await admin.PostAsJsonAsync("/api/telretia/v2/1/Clients", new { RefNo = 900, Name = "Delta Build", CompanyId = 1, Email = "buyer@delta.test" }), Created))["id"]!;
        // EnableIW8Access and a password let the contact log in as a portal user on the next line.
        await Json(await admin.PostAsJsonAsync($"/api/telretia/v2/1/clients/{owner}/contacts", new { Name = "Pat", Surname = "Lee", Email = "pat@delta.test", Password = "pw1", EnableIW8Access = true }), OK);
        var portal = await _app.LoginAsync("pat@delta.test", "pw1");

        // Taken first, so mails from other tests in the shared folder do not shift the indices
        // below.
        var before = _app.ReadMails().Length;
        var quote = await Create(portal, new { RecordType = "5", ClientId = owner, ClientName = "Delta Build" });
        var id = (int)quote["id"]!;
        var mail = _app.ReadMails()[before];
        Assert.Equal("desk@yard.test", mail["personalizations"]![0]!["to"]![0]!["email"]!.ToString());
        Assert.Contains($"https://portal.example/#/home/quotes/{id}", mail["content"]![0]!["value"]!.ToString());

        var change = new { RecordType = "5", OrderNo = quote["orderNo"]!.ToString(), ClientId = owner, Processed = 1 };
        await Json(await admin.PutAsJsonAsync($"{V2}/{id}", change), OK);
        // The status mail goes to the client's own address, not to the contact who made the quote.
        mail = _app.ReadMails()[before + 1];
        Assert.Equal("buyer@delta.test", mail["personalizations"]![0]!["to"]![0]!["email"]!.ToString());
        Assert.Contains("<strong>NotProcessed</strong> to <strong>Processed</strong>", mail["content"]![0]!["value"]!.ToString());

        // No mail without a change of status, and none for a quote an employee makes.
        await Json(await admin.PutAsJsonAsync($"{V2}/{id}", change), OK);
        await Create(admin, new { RecordType = "5" });
        // Only two mails were added: the repeated PUT changes no status, and the employee's quote
        // sends none.
        Assert.Equal(before + 2, _app.ReadMails().Length);
    }
}
