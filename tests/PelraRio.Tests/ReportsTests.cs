/*
 * Checks the v2 ticket, project and project-vehicle reports of yard 1 by their totals and their
 * nested groups. Each test first calls Seed with its own day and tag to write three tickets, then
 * queries only that day with an admin session. This keeps the other tests' tickets in the shared
 * yard database out of the counts. Group finds a summary group by the end of its name, because
 * every seeded name starts with the tag.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>v2 reports of yard 1: ticket, project and project-vehicle reports and their groupings.</summary>
public class ReportsTests : IClassFixture<PelraRioApp>
{
    private const string Url = "/api/telretia/v2/1/Reports";
    private readonly PelraRioApp _app;

    public ReportsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// On the given day: clients A and B, projects PA (of A) and PB (of B), lorries LA and LB, products Sand and Rock.
    /// Tickets: A/PA/LA one Sand line 10 t at 5 (50); A/PA/LB Sand 4 t at 5 (20) + Rock 6 t at 10 (60); B/PB/LB Rock 2 t at 10 (20).
    /// VAT 10 %. Returns the ids of (A, B, PA, LA, LB, Sand, Rock).
    /// </summary>
    private static int[] Seed(DateTime day, string tag)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.UtcNow;
        var group = ctx.ClientGroups.First();
        var fleet = ctx.VehicleGroups.First();
        // A and BB differ in length, so the two clients get different ref numbers even though
        // Count reads the same stored total for both; e.g. with 2 clients already stored, A gets
        // 503 and BB gets 504.
        Clients Client(string n) => new() { RefNo = 500 + ctx.Clients.Count() + n.Length, Name = $"{tag} {n}", CompanyId = 1, ClientGroup = group, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        var (a, b) = (Client("A"), Client("BB"));
        var (pa, pb) = (new Projects { RefNo = 1, Name = $"{tag} PA", Client = a, RecordCreated = now, RecordEdited = now }, new Projects { RefNo = 2, Name = $"{tag} PB", Client = b, RecordCreated = now, RecordEdited = now });
        Vehicles Lorry(string n) => new() { RegNo = $"{tag}{n}", Name = $"{tag} {n}", CompanyId = 1, VehicleGroup = fleet, RecordCreated = now, RecordEdited = now };
        var (la, lb) = (Lorry("LA"), Lorry("LB"));
        Products Product(string n) => new() { RefNo = 900, Name = $"{tag} {n}", CompanyId = 1, UnitId = 1, RecordCreated = now, RecordEdited = now };
        var (sand, rock) = (Product("Sand"), Product("Rock"));
        // S1Weight = 10 + tonnes and S2Weight = 10 leave a net weight of exactly the tonnes; e.g.
        // Line(sand, 4, 5) nets 14 - 10 = 4 t with BaseAmount 4 × 5 = 20.
        OrderLines Line(Products p, decimal tonnes, decimal price) => new() { Product = p, ProductName = p.Name, UnitId = 1, S1Weight = 10 + tonnes, S2Weight = 10,
            ProductUnitPrice = price, BaseAmount = tonnes * price, Vatpercent = 10, RecordCreated = day, RecordEdited = day };
        // The ticket carries its own copies of the client, project and lorry names and numbers
        // beside the links, all dated on the given day.
        Orders Ticket(Clients c, Projects p, Vehicles v, params OrderLines[] lines) => new() { DepartmentId = 1, Status = 2, Client = c, ClientName = c.Name, Project = p, ProjectName = p.Name,
            Vehicle = v, VehicleRegNo = v.RegNo, RecordCreated = day, RecordEdited = day, RecordDeleted = false, OrderLines = lines.ToList() };
        ctx.Orders.AddRange(Ticket(a, pa, la, Line(sand, 10, 5)), Ticket(a, pa, lb, Line(sand, 4, 5), Line(rock, 6, 10)), Ticket(b, pb, lb, Line(rock, 2, 10)));
        ctx.SaveChanges();
        // The order matters to the callers: ids[0] is client A, ids[1] B, ids[2] project PA,
        // ids[3] lorry LA, ids[4] LB and ids[6] Rock.
        return new[] { a.Id, b.Id, pa.Id, la.Id, lb.Id, sand.Id, rock.Id };
    }

    private async Task<JToken> GetAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync($"{Url}/{path}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    /// <summary>
    /// Single fails the test if no group, or more than one, ends with the name, so each name must
    /// end only one objectName of its level.
    /// </summary>
    private static JToken Group(JToken groups, string name) => groups.Single(g => ((string)g["objectName"]!).EndsWith(name));

    [Fact]
    public async Task Ticket_report_totals_and_groups_the_days_tickets_and_its_filters_narrow_them()
    {
        // The tickets are stamped 10:00 on the queried day; the Timezone header is sent as 0 on
        // every report request of these tests.
        var ids = Seed(new DateTime(2022, 3, 4, 10, 0, 0), "T");
        var client = await _app.LoginAsync();
        client.DefaultRequestHeaders.Add("Timezone", "0");
        var day = "startDate=2022-03-04&endDate=2022-03-04";

        // Totals of the three tickets: weight 10 + 4 + 6 + 2 = 22 t, price 50 + 20 + 60 + 20 =
        // 150, and with 10 % VAT 150 × 1.1 = 165.
        var all = await GetAsync(client, $"ticket-query?{day}&groupBy=clients,vehicles");
        Assert.Equal(3, (int)all["ticketCount"]!);
        Assert.Equal(22m, (decimal)all["totalWeight"]!);
        Assert.Equal(150m, (decimal)all["totalPrice"]!);
        Assert.Equal(165m, (decimal)all["totalPriceWithTax"]!);
        var a = Group(all["subGroupSummary"]!, "A");
        // Client A owns two tickets, one per lorry, and without an execute request its lowest
        // groups list no tickets.
        Assert.Equal(2, (int)a["ticketCount"]!);
        Assert.Equal(new[] { "T LA", "T LB" }, a["subGroupSummary"]!.Select(g => (string)g["objectName"]!).OrderBy(n => n));
        Assert.Empty(a["subGroupSummary"]![0]!["tickets"]!);

        // Filters: a client, a lorry, a product (material); the day before has none.
        Assert.Equal(2, (int)(await GetAsync(client, $"ticket-query?{day}&clientId={ids[0]}"))["ticketCount"]!);
        Assert.Equal(2, (int)(await GetAsync(client, $"ticket-query?{day}&vehicleId={ids[4]}"))["ticketCount"]!);
        Assert.Equal(2, (int)(await GetAsync(client, $"ticket-query?{day}&materialId={ids[6]}"))["ticketCount"]!);
        Assert.Equal(0, (int)(await GetAsync(client, "ticket-query?startDate=2022-03-03&endDate=2022-03-03"))["ticketCount"]!);

        // The execute form lists the tickets when the query ends in "tickets".
        var listed = await GetAsync(client, $"ticket-query-execute?query=select%20tickets;&{day}&clientId={ids[1]}");
        Assert.Equal(20m, (decimal)listed["tickets"]!.Single()["ticketPrice"]!);
    }

    [Fact]
    public async Task Project_reports_group_by_project_and_by_project_then_vehicle()
    {
        var ids = Seed(new DateTime(2022, 4, 5, 10, 0, 0), "P");
        var client = await _app.LoginAsync();
        client.DefaultRequestHeaders.Add("Timezone", "0");
        var day = "startDate=2022-04-05&endDate=2022-04-05";

        var projects = await GetAsync(client, $"project-query?{day}");
        // PA holds both of A's tickets and PB holds B's only ticket.
        Assert.Equal(new[] { 2, 1 }, new[] { "PA", "PB" }.Select(p => (int)Group(projects["subGroupSummary"]!, p)["ticketCount"]!));

        var vehicles = await GetAsync(client, $"project-vehicle-query?{day}&projectId={ids[2]}");
        var pa = Assert.Single(vehicles["subGroupSummary"]!);
        // PA's tickets split one per lorry, LA and LB.
        Assert.Equal(new[] { 1, 1 }, pa["subGroupSummary"]!.Select(g => (int)g["ticketCount"]!));

        // With tickets listed, they stand at the last level (the lorry).
        var listed = await GetAsync(client, $"project-vehicle-query-execute?query=tickets&{day}&projectId={ids[2]}&vehicleId={ids[3]}");
        // The PA ticket on LA is the single Sand line, 10 t × 5 = 50, at the second level of the
        // nested summaries.
        Assert.Equal(50m, (decimal)listed["subGroupSummary"]![0]!["subGroupSummary"]![0]!["tickets"]!.Single()["ticketPrice"]!);
    }

    [Fact]
    public async Task Product_grouping_counts_a_ticket_under_each_of_its_products_with_only_that_products_lines()
    {
        Seed(new DateTime(2022, 5, 6, 10, 0, 0), "G");
        var client = await _app.LoginAsync();
        client.DefaultRequestHeaders.Add("Timezone", "0");

        var report = await GetAsync(client, "ticket-query-execute?startDate=2022-05-06&endDate=2022-05-06&groupBy=products&includeTickets=true");
        var sand = Group(report["subGroupSummary"]!, "Sand");
        var rock = Group(report["subGroupSummary"]!, "Rock");
        // Sand lies on two tickets, 10 + 4 = 14 t and 50 + 20 = 70, or 77 with VAT; Rock also lies
        // on two, 6 + 2 = 8 t and 60 + 20 = 80.
        Assert.Equal((2, 14m, 70m, 77m), ((int)sand["ticketCount"]!, (decimal)sand["totalWeight"]!, (decimal)sand["totalPrice"]!, (decimal)sand["totalPriceWithTax"]!));
        Assert.Equal((2, 8m, 80m), ((int)rock["ticketCount"]!, (decimal)rock["totalWeight"]!, (decimal)rock["totalPrice"]!));
        // The mixed ticket is listed under Sand with its Sand line only.
        Assert.All(sand["tickets"]!, t => Assert.All(t["orderLines"]!, l => Assert.EndsWith("Sand", (string)l["productName"]!)));

        // An unknown grouping name gives no groups.
        Assert.Equal(JTokenType.Null, (await GetAsync(client, "ticket-query?groupBy=colour"))["subGroupSummary"]!.Type);
    }
}
