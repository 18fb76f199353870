/*
 * Integration tests that drive the yard-1 Exports endpoints over HTTP on a shared PelraRioApp
 * fixture. Tickets are seeded straight into the yard database, and results are checked both in the
 * responses and in the stored rows. AddTickets writes orders with status 2, one order per line
 * tuple. ExportDayAsync posts an export whose window runs from the day to the next day.
 * ExportedIds reads back the export id stamped on each ticket. The template tests store a template
 * in AppSettings under a format name and compare the text that Exports/Data renders from it.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>Ticket exports of yard 1 (create, list, get, data, undo) and the template data export.</summary>
public class ExportsTests : IClassFixture<PelraRioApp>
{
    /// <summary>
    /// The route's yard id 1 matches the CreateW8Context(1) used for seeding, so the API and the
    /// helpers see the same database.
    /// </summary>
    private const string Url = "/api/telretia/v2/1/Exports";
    private readonly PelraRioApp _app;

    public ExportsTests(PelraRioApp app) => _app = app;

    /// <summary>Finished tickets of a new client on the given day (each test has its own day), one line (S1, S2, unit price) each.</summary>
    private static int[] AddTickets(DateTime day, string clientName, bool exportable, params (decimal s1, decimal s2, decimal price)[] lines)
    {
        // A short-lived context of its own, so the rows are committed before the caller makes any
        // HTTP request.
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.UtcNow;
        // Reuses the first existing group or product, so repeated calls don't pile up defaults;
        // new ones are saved through the client's and line's navigations.
        var group = ctx.ClientGroups.FirstOrDefault() ?? new ClientGroups { RefNo = 1, Name = "Group", CompanyId = 1, RecordCreated = now, RecordEdited = now };
        // RefNo grows with the client count: 100 on an empty table, 101 after one client, so
        // successive calls get different numbers.
        var client = new Clients { RefNo = 100 + ctx.Clients.Count(), Name = clientName, CompanyId = 1, ClientGroup = group, Exportable = exportable, RecordCreated = now, RecordEdited = now };
        var product = ctx.Products.FirstOrDefault() ?? new Products { RefNo = 1, Name = "Gravel", CompanyId = 1, UnitId = 2, Exportable = true, RecordCreated = now, RecordEdited = now };
        // Each tuple becomes its own order holding one line; BaseAmount is |S2−S1|×price, e.g.
        // (1000, 3000, 2) gives 2000×2 = 4000.
        var orders = lines.Select(line => new Orders
        {
            DepartmentId = 1, Status = 2, Client = client, ClientName = clientName, VehicleRegNo = "AB123", DeliveryDate = day, S1DateTime = day,
            RecordCreated = now, RecordEdited = now, RecordDeleted = false,
            OrderLines = new List<OrderLines> { new() { Product = product, ProductName = product.Name, UnitId = 2, S1Weight = line.s1, S2Weight = line.s2,
                ProductUnitPrice = line.price, BaseAmount = Math.Abs(line.s2 - line.s1) * line.price, Vatpercent = 10 } }
        }).ToList();
        ctx.Orders.AddRange(orders);
        ctx.SaveChanges();
        // The ids are only filled in by SaveChanges, so this must come after it; they are in tuple
        // order.
        return orders.Select(order => order.Id).ToArray();
    }

    private static int?[] ExportedIds(int[] ticketIds)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        // The ! assumes every id exists; null in the result means that ticket has no export stamp.
        return ticketIds.Select(id => ctx.Orders.Find(id)!.ExportedId).ToArray();
    }

    /// <summary>Exports the tickets of the day and returns the export's id.</summary>
    private async Task<int> ExportDayAsync(HttpClient client, DateTime day)
    {
        // EndDate is the next day, so the window covers exactly the seeded day.
        var created = await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1) });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        return (int)(await PelraRioApp.ReadAsync(created))["id"]!;
    }

    [Fact]
    public async Task Create_stamps_finished_unexported_tickets_with_the_export_id_and_never_twice()
    {
        var day = new DateTime(2021, 1, 5);
        var tickets = AddTickets(day, "Create Ltd", true, (1000, 3000, 2), (500, 1500, 3));
        var client = await _app.LoginAsync();

        // An explicit id goes in through SET IDENTITY_INSERT.
        var created = await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1), ExportId = 700, FirstInvoiceNumber = 40 });
        // The second line stays unstamped until both tickets are exported in this one request.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var export = await PelraRioApp.ReadAsync(created);
        Assert.Equal(700, (int)export["id"]!);
        Assert.Equal(40, (int)export["firstInvoiceNumber"]!);
        Assert.Equal(2, export["data"]!.Count());
        // Both tickets carry the explicit id 700 after the export.
        Assert.Equal(new int?[] { 700, 700 }, ExportedIds(tickets));

        // Every ticket of the day is already stamped, so a second export finds nothing to export
        // and is refused.
        var again = await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1) });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        // A fresh ticket gives the next request something to export, so the refusal can only come
        // from reusing id 700.
        AddTickets(day, "Create Ltd", true, (0, 100, 1));
        var sameId = await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1), ExportId = 700 });
        Assert.Equal(HttpStatusCode.BadRequest, sameId.StatusCode);
    }

    [Fact]
    public async Task Create_skips_unexportable_clients_unless_told_and_numbers_on_from_the_last_export()
    {
        var day = new DateTime(2021, 2, 5);
        var client = await _app.LoginAsync();
        AddTickets(day, "Numbered Ltd", true, (0, 100, 1), (0, 200, 1));
        var hidden = AddTickets(day, "Hidden Ltd", false, (0, 100, 1));

        // An unknown product filter is refused before anything is stamped.
        var noProduct = await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1), ProductId = 99999 });
        Assert.Equal(HttpStatusCode.BadRequest, noProduct.StatusCode);
        var first = await PelraRioApp.ReadAsync(await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1), FirstInvoiceNumber = 5000 }));
        Assert.Equal(2, first["data"]!.Count());
        // Hidden Ltd's client is not exportable, so its ticket is left out and stays unstamped.
        Assert.Null(ExportedIds(hidden)[0]);

        // Skipping the checks picks up the hidden ticket. Numbering goes on from the last export:
        // 5000 and 5001 were used by its two tickets, so the next starts at 5002.
        var skipped = await PelraRioApp.ReadAsync(await client.PostAsJsonAsync(Url, new { StartDate = day, EndDate = day.AddDays(1), SkipExportableChecks = true }));
        Assert.Equal(5002, (int)skipped["firstInvoiceNumber"]!);
        Assert.Equal((int)skipped["id"]!, ExportedIds(hidden)[0]);
    }

    [Fact]
    public async Task List_pages_exports_and_hides_undone_ones_unless_asked()
    {
        var client = await _app.LoginAsync();
        AddTickets(new DateTime(2021, 3, 5), "List Ltd", true, (0, 100, 1));
        AddTickets(new DateTime(2021, 3, 10), "List Ltd", true, (0, 100, 1));
        var kept = await ExportDayAsync(client, new DateTime(2021, 3, 5));
        var undone = await ExportDayAsync(client, new DateTime(2021, 3, 10));
        // The undone export stays stored but leaves the default list.
        await client.DeleteAsync($"{Url}/{undone}");

        var list = await PelraRioApp.ReadAsync(await client.GetAsync(Url));
        var ids = list["results"]!.Select(export => (int)export["id"]!).ToList();
        Assert.Contains(kept, ids);
        Assert.DoesNotContain(undone, ids);
        // The visible exports fit on the default page, so totalResults equals the returned count.
        Assert.Equal(ids.Count, (int)list["metaData"]!["totalResults"]!);

        // With showUndone, totalResults counts every stored export, while pageSize=1 and page=2
        // return exactly one.
        var all = await PelraRioApp.ReadAsync(await client.GetAsync($"{Url}?showUndone=true&pageSize=1&page=2"));
        using var ctx = ContextBuilder.CreateW8Context(1);
        Assert.Equal(ctx.ExportedData.Count(), (int)all["metaData"]!["totalResults"]!);
        // At least the undone export makes the full count larger than the visible list.
        Assert.True(ctx.ExportedData.Count() > ids.Count);
        Assert.Equal(1, (int)all["metaData"]!["recordsReturned"]!);
    }

    [Fact]
    public async Task Get_and_its_data_return_the_export_with_its_tickets_and_404_for_a_missing_one()
    {
        var day = new DateTime(2021, 4, 5);
        var tickets = AddTickets(day, "Get Ltd", true, (0, 100, 1), (0, 200, 1));
        var client = await _app.LoginAsync();
        var id = await ExportDayAsync(client, day);

        var export = await PelraRioApp.ReadAsync(await client.GetAsync($"{Url}/{id}"));
        // Sorted so the check does not depend on the order in which the API returns the tickets.
        Assert.Equal(tickets, export["data"]!.Select(ticket => (int)ticket["ticketId"]!).OrderBy(t => t));
        // includeData=false returns the export with data as JSON null rather than an empty list.
        Assert.Equal(JTokenType.Null, (await PelraRioApp.ReadAsync(await client.GetAsync($"{Url}/{id}?includeData=false")))["data"]!.Type);

        // pageSize=1 returns one ticket while totalResults still counts both.
        var data = await PelraRioApp.ReadAsync(await client.GetAsync($"{Url}/{id}/Data?pageSize=1&clientExportable=true&productExportable=true"));
        Assert.Equal(2, (int)data["metaData"]!["totalResults"]!);
        Assert.Equal("Get Ltd", data["results"]![0]!["clientName"]!.ToString());
        // A net weight of 100 is |100 − 0| for the first ticket's line.
        Assert.Equal(100, (decimal)data["results"]![0]!["ticketDetails"]![0]!["netWeight"]!);

        // Both the export and its Data route answer 404 for an unknown id.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Url}/99999")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Url}/99999/Data")).StatusCode);
    }

    [Fact]
    public async Task Undo_frees_the_tickets_for_a_new_export_and_404_for_a_missing_one()
    {
        var day = new DateTime(2021, 5, 5);
        var tickets = AddTickets(day, "Undo Ltd", true, (0, 100, 1));
        var client = await _app.LoginAsync();
        var id = await ExportDayAsync(client, day);

        // Undo answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{Url}/{id}")).StatusCode);
        // Undo clears the ticket's stamp, so the ticket can be exported again.
        Assert.Null(ExportedIds(tickets)[0]);
        // The undone export is still readable and now has undoneAt set.
        Assert.NotNull((await PelraRioApp.ReadAsync(await client.GetAsync($"{Url}/{id}")))["undoneAt"]!.ToObject<DateTime?>());
        // Exporting the freed ticket makes a new export instead of reusing the undone id.
        Assert.NotEqual(id, await ExportDayAsync(client, day));

        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Url}/99999")).StatusCode);
        // A client that has not logged in gets 401 before any lookup.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.CreateClient().DeleteAsync($"{Url}/{id}")).StatusCode);
    }

    /// <summary>
    /// Stores the template under the format name for department 1; a Data request picks it by
    /// ExportFormatType.
    /// </summary>
    private static void SetTemplate(string name, string template)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        ctx.AppSettings.Add(new AppSettings { Name = name, Value = template, DepartmentId = 1, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow });
        ctx.SaveChanges();
    }

    /// <summary>
    /// EntityIds is empty and the date window covers one day; the type defaults to Orders.
    /// </summary>
    private static object DataRequest(DateTime day, string format, string type = "Orders")
        => new { DepartmentId = 1, FromDate = day, ToDate = day.AddDays(1), ExportEntityType = type, ExportFormatType = format, EntityIds = new int[0] };

    [Fact]
    public async Task Template_export_renders_client_names_weights_and_prices_per_order()
    {
        var day = new DateTime(2021, 6, 5);
        var cash = AddTickets(day, "Acme", true, (1000, 3000, 2));
        var pieces = AddTickets(day, "Brick Co", true, (500, 1500, 3));
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // Marking the order as paid makes the payment-method helper print CASH for it.
            ctx.Orders.Find(cash[0])!.Payment = true;
            // A count unit has no base factor; its unit price is printed as it is.
            ctx.OrderLines.Single(line => line.OrderId == pieces[0]).Unit = new Units { Name = "Piece", Category = 2, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow };
            ctx.SaveChanges();
        }
        SetTemplate("CSV", "{{Exp.SetFileExtension \"csv\"}}{{#each DataSource}}{{BO.ClientName this}};{{#each OrderLines}}{{BO.LineNetWeight this}};{{Convert.ToUnit S2Weight \"t\"}};{{BO.LineUnitPrice this}};{{BO.LineTotalPrice this 2}}{{/each}};{{BO.OrderTotalPrice this}};{{BO.OrderPaymentMethod this \"QB\"}}\n{{/each}}");
        var client = await _app.LoginAsync();

        var response = await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "CSV"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // The file name is the format name plus the extension set by Exp.SetFileExtension in the
        // template.
        Assert.Equal("CSV.csv", response.Content.Headers.ContentDisposition!.FileName);
        // For Acme: net 3000−1000 = 2000, S2 3000 in t = 3, price 2, line total 2000×2 plus 10 %
        // VAT = 4400. Brick Co: net 1000, 1.5 t, price 3, total 3300, and an empty method because
        // it is unpaid.
        Assert.Equal("Acme;2000;3;2;4400;4400;CASH\nBrick Co;1000;1.5;3;3300;3300;\n", text);
    }

    [Fact]
    public async Task Template_where_if_and_each_helpers_filter_compare_and_group_orders()
    {
        var day = new DateTime(2021, 7, 5);
        var heavy = AddTickets(day, "Heavy", true, (0, 5000, 1));
        var light = AddTickets(day, "Light", true, (0, 100, 1), (0, 200, 1));
        // Where.GreaterThan compares against the first Light id, so only the later Light order
        // passes.
        SetTemplate("Helpers", "{{#Where.Equals DataSource \"ClientName\" \"Light\"}}{{ClientName}},{{/Where.Equals}}|{{#Where.GreaterThan DataSource \"Id\" " + light[0]
            + "}}{{Id}}{{/Where.GreaterThan}}|{{#If.GreaterThan 5 3}}yes{{else}}no{{/If.GreaterThan}}{{#If.Equal \"a\" \"b\"}}yes{{else}}no{{/If.Equal}}"
            + "|{{#Each.EntityInSource \"Clients\"}}{{Name}},{{/Each.EntityInSource}}|{{#Each.GroupByProperty DataSource \"ClientName\"}}{{Key}}:{{#each this}}{{Id}} {{/each}}{{/Each.GroupByProperty}}");
        var client = await _app.LoginAsync();

        var response = await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "Helpers"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // Where.Equals keeps both Light orders, and 5>3 is yes while "a"="b" is no.
        // Each.EntityInSource lists each client once, and grouping by ClientName gives Heavy's id,
        // then both Light ids.
        Assert.Equal($"Light,Light,|{light[1]}|yesno|Heavy,Light,|Heavy:{heavy[0]} Light:{light[0]} {light[1]} ", text);
    }

    [Fact]
    public async Task Template_export_refuses_a_missing_template_no_orders_other_entities_and_helper_errors()
    {
        var day = new DateTime(2021, 8, 5);
        var client = await _app.LoginAsync();
        SetTemplate("Broken", "{{#If.GreaterThan \"a\" 1}}x{{/If.GreaterThan}}");
        // No order exists on this day yet, so the request is refused before the template is
        // rendered.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "Broken"))).StatusCode);

        AddTickets(day, "Error Ltd", true, (0, 100, 1));
        // An unknown format name gives 404 once there are orders.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "NoSuchFormat"))).StatusCode);
        // Payments as the entity type is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "Broken", "Payments"))).StatusCode);
        var broken = await client.PostAsJsonAsync($"{Url}/Data", DataRequest(day, "Broken"));
        // Comparing "a" with 1 fails while rendering, which gives 500 with the helper's name in
        // the body.
        Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
        Assert.Contains("If.GreaterThan", await broken.Content.ReadAsStringAsync());
    }
}
