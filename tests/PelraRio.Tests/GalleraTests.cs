/*
 * Tests of the Gallera partner API, which is called without logging in, against data seeded once
 * per fixture. Seed builds clients, products, projects, vehicles and tickets spread over recent
 * and older days, so the most-used lists and the day windows have known answers. The static fields
 * carry the Gamma client id and the fourth product's id into the ticket tests. ListAsync fetches a
 * route with a fresh client, requires 200 and parses a JSON array that Names and Sorted reduce to
 * strings. GalleraFirstTicketTests posts to a yard that has no ticket yet and checks its running
 * number.
 */
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using static System.Net.HttpStatusCode;

namespace PelraRio.Tests;

/// <summary>The Gallera partner API (no auth): search and most-used lists, tickets, drivers.</summary>
public class GalleraTests : IClassFixture<PelraRioApp>
{
    private const string Api = "/api/gallera/v1";
    private readonly PelraRioApp _app;
    /// <summary>
    /// Static because xUnit builds a new instance for each test while the seeded rows stay in the
    /// database.
    /// </summary>
    private static int _client, _product;
    /// <summary>
    /// Holds the folder of the fixture already seeded, so a new fixture folder is seeded again.
    /// </summary>
    private static string? _seededFor;

    public GalleraTests(PelraRioApp app)
    {
        _app = app;
        // Seeded once per program (the tests of a class share one).
        if (_seededFor != app.Folder)
        {
            Seed();
            _seededFor = app.Folder;
        }
    }

    /// <summary>
    /// Three clients, products, projects and vehicles (Alpha, Beta, Gamma, made in that order): in the last week Beta is
    /// on 6 tickets, Alpha on 4, Gamma on 1; 40 days ago Gamma was on 8 more. Vehicle Alpha belongs to client Alpha.
    /// A fourth product is for the tickets made here; open external orders EO-1 and EO-2, and EO-3 that has its ticket.
    /// </summary>
    private static void Seed()
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.Now;
        var group = new ClientGroups { RefNo = 1, Name = "Group", CompanyId = 1, RecordCreated = now, RecordEdited = now };
        var fleet = new VehicleGroups { RefNo = 1, Name = "Fleet", CompanyId = 1, RecordCreated = now, RecordEdited = now };
        var names = new[] { "Alpha", "Beta", "Gamma" };
        // Created −10, −9 and −8 days for Alpha, Beta and Gamma, so newest-first order is Gamma,
        // Beta, Alpha.
        var clients = names.Select((n, i) => new Clients { RefNo = i + 1, Name = $"Client {n}", CompanyId = 1, ClientGroup = group, RecordCreated = now.AddDays(i - 10), RecordEdited = now, RecordDeleted = false }).ToArray();
        // Append adds a fourth product, Product Ticket, that no seeded ticket uses.
        var products = names.Append("Ticket").Select((n, i) => new Products { RefNo = i + 1, Name = $"Product {n}", CompanyId = 1, UnitId = 2, RecordCreated = now.AddDays(i - 10), RecordEdited = now, RecordDeleted = false }).ToArray();
        var projects = names.Select((n, i) => new Projects { RefNo = i + 1, Name = $"Project {n}", Client = clients[i], RecordCreated = now.AddDays(i - 10), RecordEdited = now, RecordDeleted = false }).ToArray();
        var vehicles = names.Select((n, i) => new Vehicles { RefNo = i + 1, RegNo = $"GA0{i + 1}", Name = $"Lorry {n}", CompanyId = 1, VehicleGroup = fleet, RecordCreated = now.AddDays(i - 10), RecordEdited = now, RecordDeleted = false }).ToArray();
        // Only vehicle GA01 has an owner, which the projects-by-vehicle test relies on.
        vehicles[0].Owner = clients[0];
        ctx.AddRange(products);
        // Each vehicle gets a tare of 9000 with a date of now.
        ctx.AddRange(vehicles.Select(v => new VehicleWeights { Vehicle = v, TareWeight = 9000, TareDate = now, RecordCreated = now, RecordEdited = now }));
        var runningNo = 0;
        // Tuples are (client index, count, days ago): Beta 6 at 1 day, Alpha 4 at 2, Gamma 1 at 3,
        // Gamma 8 at 40. This gives 7-day totals of Beta 6, Alpha 4, Gamma 1, and all-time totals
        // of Gamma 9, Beta 6, Alpha 4.
        foreach (var (i, count, daysAgo) in new[] { (1, 6, 1), (0, 4, 2), (2, 1, 3), (2, 8, 40) })
            for (int n = 0; n < count; n++)
            {
                var created = now.AddDays(-daysAgo);
                // DepRunningNo counts 1 to 19 across all seeded tickets.
                var order = new Orders { DepartmentId = 1, DepRunningNo = ++runningNo, Status = 1, S1DateTime = created, RecordCreated = created, RecordEdited = created,
                    Client = clients[i], ClientName = clients[i].Name, Project = projects[i], Vehicle = vehicles[i], VehicleRegNo = vehicles[i].RegNo };
                order.OrderLines.Add(new OrderLines { Product = products[i], ProductName = products[i].Name, S1Weight = 20000, S2Weight = 9000, RecordCreated = created, RecordEdited = created });
                ctx.Orders.Add(order);
            }
        // One open, one processed and one with a ticket; the list test expects the HasTicket order
        // to be left out.
        foreach (var (no, status, daysAgo) in new[] { ("EO-1", ExternalOrderStatus.NotProcessed, 3), ("EO-2", ExternalOrderStatus.Processed, 1), ("EO-3", ExternalOrderStatus.HasTicket, 2) })
            ctx.ExternalOrders.Add(new ExternalOrders { OrderNo = no, Processed = status, Client = clients[0], ClientName = clients[0].Name, Vehicle = vehicles[0], VehicleRegNo = "GA01",
                RecordCreated = now.AddDays(-daysAgo), RecordEdited = now });
        ctx.SaveChanges();
        (_client, _product) = (clients[2].Id, products[3].Id);
    }

    private async Task<JArray> ListAsync(string uri)
    {
        var response = await _app.CreateClient().GetAsync($"{Api}/{uri}");
        // The message carries the route, status and body, so a failure shows what the server
        // answered.
        Assert.True(response.StatusCode == OK, $"{uri}: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (JArray)await PelraRioApp.ReadAsync(response);
    }

    private static string[] Names(JArray list, string field = "name") => list.Select(item => item[field]!.ToString()).ToArray();

    private static string[] Sorted(JArray list, string field = "name") => Names(list, field).Order().ToArray();

    [Fact]
    public async Task Clients_are_searched_listed_by_age_and_by_use_also_on_the_query_route()
    {
        // The uppercase search still matches, and desc order follows the creation dates from Seed.
        Assert.Equal(new[] { "Client Gamma", "Client Beta", "Client Alpha" }, Names(await ListAsync("clients/1?search=CLIENT&order=desc")));
        Assert.Equal(new[] { "Client Beta" }, Names(await ListAsync("clients/query?yardid=1&search=beta")));
        // In the 7-day window Beta (6) and Alpha (4) beat Gamma (1); sorted because the order
        // between them is not checked.
        Assert.Equal(new[] { "Client Alpha", "Client Beta" }, Sorted(await ListAsync("clients/1?order=top&limit=2&days=7")));
        // An empty search result is answered with 404, not an empty array.
        Assert.Equal(NotFound, (await _app.CreateClient().GetAsync($"{Api}/clients/1?search=nobody")).StatusCode);
    }

    [Fact]
    public async Task Products_projects_and_vehicles_are_listed_by_use_in_a_window_of_days()
    {
        Assert.Equal(new[] { "Product Alpha", "Product Beta" }, Sorted(await ListAsync("products/1?order=top&limit=2&days=7")));
        // Seeded UnitId 2 comes back as the unit name Kilogram.
        Assert.Equal("Kilogram", (await ListAsync("products/1?search=ticket"))[0]!["unit"]!.ToString());
        Assert.Equal(new[] { "Project Alpha", "Project Beta" }, Sorted(await ListAsync("projects/1?order=top&limit=2&days=7")));
        Assert.Equal(new[] { "GA01", "GA02" }, Sorted(await ListAsync("vehicles/1?order=top&limit=2&days=7"), "regNo"));
        // Without days the window is ten years: Gamma's old tickets put it first.
        Assert.Equal(new[] { "Product Beta", "Product Gamma" }, Sorted(await ListAsync("products/1?order=top&limit=2")));
        // Over all time Gamma (9) and Beta (6) outrank Alpha (4).
        Assert.Equal(new[] { "Lorry Beta", "Lorry Gamma" }, Sorted(await ListAsync("vehicles/1?order=top&limit=2")));
    }

    [Fact]
    public async Task Projects_of_a_vehicle_are_its_owners_and_vehicles_carry_their_tare()
    {
        // GA01's owner is client Alpha, so only Alpha's project is returned.
        Assert.Equal(new[] { "Project Alpha" }, Names(await ListAsync("projects/1?regno=GA01")));
        // GA02 has no owner, so there are no projects and the answer is 404.
        Assert.Equal(NotFound, (await _app.CreateClient().GetAsync($"{Api}/projects/1?regno=GA02")).StatusCode);
        var vehicle = (await ListAsync("vehicles/1?regno=GA03"))[0]!;
        // The tare is the seeded 9000, returned with unit id 2.
        Assert.Equal((9000m, "2"), ((decimal)vehicle["tareWeight"]!, vehicle["unitID"]!.ToString()));
    }

    [Fact]
    public async Task External_orders_list_the_open_ones_newest_first()
    {
        var orders = await ListAsync("orders/1?order=desc&search=eo-");
        // Keeping only four-letter numbers leaves out orders made by other tests. EO-2 (1 day)
        // comes before EO-1 (3 days), and EO-3 is missing because it has its ticket.
        Assert.Equal(new[] { "EO-2", "EO-1" }, Names(orders, "orderNumber").Where(no => no.Length == 4));
        // driverName carries the vehicle's name, Lorry Alpha.
        Assert.Equal("Lorry Alpha", orders[0]!["driverName"]!.ToString());
        Assert.Equal(NotFound, (await _app.CreateClient().GetAsync($"{Api}/orders/1?regno=NONE")).StatusCode);
    }

    /// <summary>
    /// Id 0 asks for a new line; unit 1 is tonnes unless given.
    /// </summary>
    private static object Line(int id, decimal s1, decimal s2, int unit = 1) => new { Id = id, ProductId = _product, UnitId = unit, S1Weight = s1, S2Weight = s2 };

    [Fact]
    public async Task Tickets_are_made_and_updated_in_the_yards_unit_and_read_back()
    {
        int externalOrder;
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            var order = new ExternalOrders { OrderNo = "EO-TICKET", Processed = ExternalOrderStatus.Processed, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now };
            ctx.ExternalOrders.Add(order);
            ctx.SaveChanges();
            externalOrder = order.Id;
        }
        var client = _app.CreateClient();
        // Weighed in tonnes (unit 1), kept in the yard's kilograms (AppDBUnit 2).
        var post = await client.PostAsJsonAsync($"{Api}/tickets/1", new { ClientId = _client, VehicleRegNo = "GT01", Status = 1, S1DateTime = DateTime.Now,
            OrderLines = new[] { Line(0, 2.5m, 1m), Line(0, 700m, 300m, unit: 2) } });
        Assert.Equal(Created, post.StatusCode);
        Assert.EndsWith($"{Api}/tickets/1", post.Headers.Location!.ToString());
        var created = (JArray)(await PelraRioApp.ReadAsync(post))["query"]!;
        Assert.Equal("Client Gamma", created[0]!["clientName"]!.ToString());
        // The tonne line's 2.5 is stored as 2500 kg, while the kilogram line keeps 700.
        Assert.Equal(new[] { 2500m, 700m }, created.Select(row => (decimal)row["ticketDetails"]!["tareWeight"]!).Order().Reverse());
        var id = (int)created[0]!["ticketId"]!;
        // Picks the line id of the tonne line by its 1 t second weight, which reads back as 1000
        // kg.
        var line = (int)created.First(row => (decimal)row["ticketDetails"]!["grossWeight"]! == 1000m)["ticketDetails"]!["id"]!;

        var put = await client.PutAsJsonAsync($"{Api}/tickets/1", new { Id = id, ClientId = _client, VehicleRegNo = "GT01", Status = 2, S1DateTime = DateTime.Now,
            ExternalOrderId = externalOrder, OrderLines = new[] { Line(line, 3m, 1.5m), Line(0, 1m, 0.5m) } });
        Assert.Equal(Created, put.StatusCode);

        // 1.5 t reads back as 1500 kg, which singles out the updated line.
        var ticket = (await ListAsync($"tickets/1?ticket={id}")).First(row => row["ticketDetails"]!["grossWeight"]!.Value<decimal>() == 1500m);
        // Tare 3 t = 3000 kg, status 2, and the ticket number is unchanged by the update.
        Assert.Equal((3000m, 2, (int)created[0]!["ticketNumber"]!), ((decimal)ticket["ticketDetails"]!["tareWeight"]!, (int)ticket["status"]!, (int)ticket["ticketNumber"]!));
        // After the update to status 2, finished is no longer JSON null.
        Assert.NotEqual(JTokenType.Null, ticket["finished"]!.Type);
        Assert.Equal(id, (int)(await ListAsync("tickets/1?regno=GT01&status=2&order=desc"))[0]!["ticketId"]!);
        // The external order has its ticket now, so it leaves the list of open orders.
        Assert.DoesNotContain("EO-TICKET", Names(await ListAsync("orders/1"), "orderNumber"));
    }

    [Fact]
    public async Task Ticket_calls_without_a_ticket_or_on_an_unknown_one_are_refused()
    {
        var client = _app.CreateClient();
        // A ticket read needs a ticket id; without one the answer is 404.
        Assert.Equal(NotFound, (await client.GetAsync($"{Api}/tickets/1")).StatusCode);
        Assert.Equal(NotFound, (await client.GetAsync($"{Api}/tickets/1?ticket=99999")).StatusCode);
        Assert.Equal(NotFound, (await client.PutAsJsonAsync($"{Api}/tickets/1", new { Id = 99999, Status = 1, S1DateTime = DateTime.Now })).StatusCode);
        // Yard 0 is refused with 400.
        Assert.Equal(BadRequest, (await client.PostAsJsonAsync($"{Api}/tickets/0", new { Status = 1 })).StatusCode);
    }

    [Fact]
    public async Task Drivers_are_created_listed_read_updated_and_deleted()
    {
        var client = _app.CreateClient();
        var post = await client.PostAsJsonAsync($"{Api}/drivers", new { Name = "Gil", Email = "gil@gallera.test", Password = "lorry", RegNo = "GA01", RecordCreated = DateTime.UtcNow });
        Assert.Equal(Created, post.StatusCode);
        var id = (int)(await PelraRioApp.ReadAsync(post))["id"]!;
        Assert.EndsWith($"{Api}/drivers/{id}", post.Headers.Location!.ToString());
        Assert.Contains("Gil", Names(await ListAsync("drivers")));

        var put = await client.PutAsJsonAsync($"{Api}/drivers/{id}", new { Id = id, Name = "Gilbert", Email = "gil@gallera.test", Password = "van", RegNo = "GA02", RecordCreated = DateTime.UtcNow });
        Assert.Equal(NoContent, put.StatusCode);
        var driver = await PelraRioApp.ReadAsync(await client.GetAsync($"{Api}/drivers/{id}"));
        Assert.Equal(("Gilbert", "GA02"), (driver["name"]!.ToString(), driver["regNo"]!.ToString()));
        // A body id that differs from the route id is refused with 400.
        Assert.Equal(BadRequest, (await client.PutAsJsonAsync($"{Api}/drivers/{id}", new { Id = id + 1, Name = "X" })).StatusCode);
        Assert.Equal(NotFound, (await client.PutAsJsonAsync($"{Api}/drivers/99999", new { Id = 99999, Name = "X", RecordCreated = DateTime.UtcNow })).StatusCode);

        // Delete answers 200, after which both a read and a second delete give 404.
        Assert.Equal(OK, (await client.DeleteAsync($"{Api}/drivers/{id}")).StatusCode);
        Assert.Equal(NotFound, (await client.GetAsync($"{Api}/drivers/{id}")).StatusCode);
        Assert.Equal(NotFound, (await client.DeleteAsync($"{Api}/drivers/{id}")).StatusCode);
    }
}

/// <summary>The first Gallera ticket of a yard, on a yard database of its own that has no ticket yet.</summary>
public class GalleraFirstTicketTests : IClassFixture<PelraRioApp>
{
    private readonly PelraRioApp _app;

    public GalleraFirstTicketTests(PelraRioApp app) => _app = app;

    [Fact]
    public async Task The_first_ticket_of_the_department_is_number_1()
    {
        // An empty line list is enough to create the ticket.
        var post = await _app.CreateClient().PostAsJsonAsync("/api/gallera/v1/tickets/1", new { Status = 1, S1DateTime = DateTime.Now, OrderLines = Array.Empty<object>() });
        await PelraRioApp.Json(post, Created);
        // The yard holds only this order, and its running number starts at 1.
        Assert.Equal(1, PelraRioApp.Yard(ctx => ctx.Orders.Single().DepRunningNo));
    }
}
