/*
 * Checks the v1 Scaleit paged reports of yard 1, picked by the company and location headers that
 * YardClientAsync adds to an admin session. Ticket saves one order with its lines straight into
 * the yard database, and PostAsync posts the skip and take of a page and returns the parsed body.
 * The tests then compare report rows with the saved orders, by the order ids that Ids collects
 * from a page.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>v1 Scaleit reports (api/scaleit/v1/reports) of yard 1 (company 1, ref no 1).</summary>
public class ScaleitReportsTests : IClassFixture<PelraRioApp>
{
    private const string Url = "/api/scaleit/v1/reports";
    private readonly PelraRioApp _app;

    public ScaleitReportsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Only the weights, manual and duplicate marks, deleted flag and date change between lines;
    /// product, unit, amount and VAT are the same on every line.
    /// </summary>
    private static OrderLines Line(decimal s1, decimal s2, DateTime created, bool? manualS2 = null, bool? duplicate = null, bool deleted = false)
        => new() { ProductName = "Sand", UnitId = 1, S1Weight = s1, S2Weight = s2, AdjustmentWeight = 0, BaseAmount = 100, Vatpercent = 10,
            ManualS2 = manualS2, DuplicateBarCode = duplicate, RecordDeleted = deleted, RecordCreated = created, RecordEdited = created };

    /// <summary>
    /// Saves one order of status 2 in department 1 with the given lines, and returns its generated
    /// Id once SaveChanges has run.
    /// </summary>
    private static int Ticket(string regNo, DateTime? finished, bool? direction, params OrderLines[] lines)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.Now;
        var order = new Orders { DepartmentId = 1, Status = 2, VehicleRegNo = regNo, ClientName = "Acme", FinishedDateTime = finished, Direction = direction,
            RecordCreated = now, RecordEdited = now, RecordDeleted = false, OrderLines = lines.ToList() };
        ctx.Orders.Add(order);
        ctx.SaveChanges();
        return order.Id;
    }

    /// <summary>
    /// Company 1 and location ref no 1 together name yard 1 to the v1 Scaleit reports.
    /// </summary>
    private async Task<HttpClient> YardClientAsync()
    {
        var client = await _app.LoginAsync();
        client.DefaultRequestHeaders.Add("X-COMPANY-ID", "1");
        client.DefaultRequestHeaders.Add("X-LOCATION-REFNO", "1");
        return client;
    }

    private static async Task<JToken> PostAsync(HttpClient client, string report, int skip = 0, int? take = null)
    {
        // A null take leaves the page size to the report.
        var response = await client.PostAsJsonAsync($"{Url}/{report}/getPagedData", new { QueryData = new { Skip = skip, Take = take } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    private static int[] Ids(JToken page) => page["data"]!["records"]!.Select(r => (int)r["id"]!).ToArray();

    [Fact]
    public async Task Orders_report_lists_the_recent_lines_of_the_yards_tickets_a_page_at_a_time()
    {
        var now = DateTime.Now;
        // The deleted line and the line dated four months back are both left out, so totalCount 3
        // holds the first ticket's two live lines and the second ticket's recent line.
        var first = Ticket("OR1", now, true, Line(12000, 18000, now), Line(5000, 3000, now), Line(1, 2, now, deleted: true));
        var second = Ticket("OR2", now, false, Line(9000, 4000, now), Line(1, 2, now.AddMonths(-4)));
        var client = await YardClientAsync();

        var all = await PostAsync(client, "OrdersReport");
        Assert.Equal(3, (int)all["totalCount"]!);
        var rows = all["data"]!["records"]!;
        // The first ticket's stored S1 12000 and S2 18000 come back as s1Weight 18000 and s2Weight
        // 12000, with net 18000 - 12000 = 6000; the second line, 5000 - 3000, nets 2000.
        var big = rows.Single(r => (int)r["id"]! == first && (decimal)r["netWeight"]! == 6000);
        Assert.Equal((18000m, 12000m), ((decimal)big["s1Weight"]!, (decimal)big["s2Weight"]!));
        // 9000 - 4000 = 5000 for the second ticket's recent line.
        Assert.Equal(5000, (decimal)rows.Single(r => (int)r["id"]! == second)["netWeight"]!);

        // The newest line first: a page of one holds the second ticket; skipping it, the first ticket's.
        Assert.Equal(new[] { second }, Ids(await PostAsync(client, "OrdersReport", 0, 1)));
        Assert.Equal(new[] { first }, Ids(await PostAsync(client, "OrdersReport", 1, 1)));
    }

    [Fact]
    public async Task Site_reports_sort_tickets_by_state_direction_and_weighing_marks()
    {
        var now = DateTime.Now;
        // ON has no finish time; IN is finished with direction true and a manual S2; OUT is
        // finished with no direction and a duplicate bar code.
        var onSite = Ticket("ON", null, null, Line(8000, 0, now));
        var incoming = Ticket("IN", now, true, Line(10000, 4000, now, manualS2: true));
        var outgoing = Ticket("OUT", now, null, Line(3000, 7000, now, duplicate: true));
        var mine = new[] { onSite, incoming, outgoing };
        var client = await YardClientAsync();
        // Intersecting with this test's ids keeps tickets from the other test of the class out of
        // every check.
        async Task<int[]> Mine(string report) => Ids(await PostAsync(client, report)).Intersect(mine).ToArray();

        Assert.Equal(new[] { onSite }, await Mine("onSite"));
        var inPage = await PostAsync(client, "IncomingSiteApproved");
        Assert.Equal(new[] { incoming }, Ids(inPage).Intersect(mine));
        // 10000 - 4000 = 6000 on the incoming ticket's line.
        Assert.Equal(6000, (decimal)inPage["data"]!["records"]!.Single(r => (int)r["id"]! == incoming)["netWeight"]!);
        Assert.Equal(new[] { outgoing }, await Mine("OutgoingSiteApproved"));
        Assert.Equal(new[] { incoming }, await Mine("ManualWeightReport"));
        Assert.Equal(new[] { outgoing }, await Mine("duplicationError"));
    }

    [Fact]
    public async Task Reports_need_a_known_yard_and_an_authorized_request()
    {
        // Without the company and location headers no yard can be found, and the answer is 404.
        var noYard = await (await _app.LoginAsync()).PostAsJsonAsync($"{Url}/onSite/getPagedData", new { });
        Assert.Equal(HttpStatusCode.NotFound, noYard.StatusCode);

        var anonymous = _app.CreateClient();
        anonymous.DefaultRequestHeaders.Add("X-COMPANY-ID", "1");
        anonymous.DefaultRequestHeaders.Add("X-LOCATION-REFNO", "1");
        // The yard headers are present, but the request has no session and an unknown licence, so
        // it must be refused with 401.
        anonymous.DefaultRequestHeaders.Add("X-LICENSE", "no-such-licence");
        var refused = await anonymous.PostAsJsonAsync($"{Url}/onSite/getPagedData", new { });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
