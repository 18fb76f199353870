/*
 * Checks the stock figures and history that the v2 and v1 storage endpoints return against rows
 * seeded directly into yard database 1. Helpers add storages (with an optional opening history
 * row), extra history rows, and one-line tickets whose S1 and S2 weights give the amount moved.
 * Each test instance moves the process working directory to the app folder and Dispose moves it
 * back. The expected amounts in, amounts out and on-hand stock are worked out in each test from
 * the seeded tickets, movements and as-of dates.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Tests;

/// <summary>Storages with their stock figures (the yard's stock functions) and history, v2 and v1.</summary>
public class StoragesTests : IClassFixture<PelraRioApp>, IDisposable
{
    private const string V2 = "/api/Telretia/V2/1/Storages";
    private readonly PelraRioApp _app;
    /// <summary>
    /// Static and so shared by every test in the class: each ticket gets a fresh department running
    /// number from 101 upward, and the ticket-number check in the history test relies on
    /// consecutive numbers.
    /// </summary>
    private static int _ticketNo = 100;

    /// <summary>
    /// Captured before the constructor changes directory, so Dispose can restore it.
    /// </summary>
    private readonly string _workingDirectory = Directory.GetCurrentDirectory();

    /// <summary>Runs from another working directory: the stock functions' SQL file is found beside the program.</summary>
    public StoragesTests(PelraRioApp app)
    {
        _app = app;
        Directory.SetCurrentDirectory(app.Folder);
    }

    public void Dispose() => Directory.SetCurrentDirectory(_workingDirectory);

    /// <summary>A storage, opened (a StorageHistory opening row) on the given day with the given amount.</summary>
    private static int AddStorage(string name, DateTime? opened = null, decimal opening = 0, bool deleted = false)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        // Every storage gets RefNo 1; tests tell them apart by name and id.
        var storage = new Storages { Name = name, RefNo = 1, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = deleted };
        // Without an opening row the storage has no start date, and none of its tickets count
        // toward stock.
        if (opened.HasValue)
            storage.StorageHistory.Add(History(opened.Value, MovementType.Opening, amountIn: opening));
        ctx.Storages.Add(storage);
        ctx.SaveChanges();
        return storage.Id;
    }

    /// <summary>
    /// A DocumentType of null makes a plain movement rather than an opening or receipt; the
    /// document date also serves as the created and edited stamp.
    /// </summary>
    private static StorageHistory History(DateTime date, MovementType? type, decimal amountIn = 0, decimal amountOut = 0, bool deleted = false)
        => new() { DocumentDate = date, DocumentType = type, AmountIn = amountIn, AmountOut = amountOut, RecordCreated = date, RecordEdited = date, RecordDeleted = deleted };

    private static void AddHistory(int storageId, StorageHistory history)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        history.StorageId = storageId;
        ctx.StorageHistory.Add(history);
        ctx.SaveChanges();
    }

    /// <summary>A one-line ticket of department 1 weighed at the storage; status 2 is a finished ticket.</summary>
    private static void AddTicket(int storageId, DateTime date, bool? inbound, decimal s1, decimal s2, decimal adjustment = 0,
        decimal? m3 = null, int status = 2, bool deleted = false, DateTime? delivery = null)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        // Direction true is inbound, false outbound and null none; both weighings share one
        // timestamp.
        var order = new Orders { DepartmentId = 1, DepRunningNo = ++_ticketNo, Status = status, Direction = inbound, S1DateTime = date, S2DateTime = date,
            DeliveryDate = delivery, RecordCreated = date, RecordEdited = date, RecordDeleted = deleted };
        order.OrderLines.Add(new OrderLines { StorageId = storageId, S1Weight = s1, S2Weight = s2, AdjustmentWeight = adjustment, M3stk = m3,
            RecordCreated = date, RecordEdited = date, RecordDeleted = false });
        ctx.Orders.Add(order);
        ctx.SaveChanges();
    }

    private static async Task<JToken> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    /// <summary>
    /// Compares the three figures as one tuple, so a failure shows all of them together.
    /// </summary>
    private static void AssertStock(JToken storage, decimal amountIn, decimal amountOut, decimal stock)
        => Assert.Equal((amountIn, amountOut, stock), ((decimal)storage["amountIn"]!, (decimal)storage["amountOut"]!, (decimal)storage["currentStock"]!));

    [Fact]
    public async Task V2_list_gives_in_out_and_on_hand_of_two_storages_from_the_tickets_weighed()
    {
        // TWO-A opens with 100 and TWO-B with 0; each amount is the difference between the two
        // weights.
        var a = AddStorage("TWO-A", new DateTime(2024, 1, 1), opening: 100);
        var b = AddStorage("TWO-B", new DateTime(2024, 1, 1));
        AddTicket(a, new DateTime(2024, 1, 10, 9, 0, 0), true, 1500, 500);   // in 1000
        AddTicket(a, new DateTime(2024, 1, 12, 9, 0, 0), false, 400, 700);   // out 300
        AddTicket(b, new DateTime(2024, 1, 11, 9, 0, 0), true, 2500, 500);   // in 2000
        AddTicket(b, new DateTime(2024, 1, 13, 9, 0, 0), false, 200, 450);   // out 250

        var list = await GetAsync(await _app.LoginAsync(), $"{V2}?search=two-");
        // Sorted by id because the test does not rely on the order the list comes back in.
        var results = list["results"]!.OrderBy(storage => (int)storage["id"]!).ToList();
        Assert.Equal(new[] { "TWO-A", "TWO-B" }, results.Select(storage => storage["name"]!.ToString()));
        // TWO-A has 100 + 1000 in and 300 out, leaving 800; TWO-B has 2000 in and 250 out, leaving
        // 1750.
        AssertStock(results[0], 1100, 300, 800);
        AssertStock(results[1], 2000, 250, 1750);
        Assert.Equal(new DateTime(2024, 1, 1), (DateTime)results[0]["startDate"]!);
    }

    [Fact]
    public async Task Stock_counts_live_finished_tickets_and_movements_from_the_start_date_through_the_whole_as_of_day()
    {
        var id = AddStorage("CALC", new DateTime(2024, 3, 1), opening: 50);
        // A plain movement out of 5 counts; the deleted 999 movement on the next day does not.
        AddHistory(id, History(new DateTime(2024, 3, 5), null, amountOut: 5));
        AddHistory(id, History(new DateTime(2024, 3, 6), null, amountIn: 999, deleted: true));
        AddTicket(id, new DateTime(2024, 3, 2), true, 1200, 200, adjustment: 20);                    // in |1200-200-20| = 980
        AddTicket(id, new DateTime(2024, 3, 2), true, 0, 0, m3: 7);                                   // in 7 (volume first)
        AddTicket(id, new DateTime(2024, 4, 1), false, 300, 800, delivery: new DateTime(2024, 3, 3)); // out 500 (delivery date first)
        AddTicket(id, new DateTime(2024, 3, 4), null, 100, 200);                                      // out 100 (no direction)
        AddTicket(id, new DateTime(2024, 3, 10, 14, 0, 0), true, 140, 100);                           // in 40 (on the as-of day)
        AddTicket(id, new DateTime(2024, 2, 28), true, 1000, 0);                                      // before the start
        AddTicket(id, new DateTime(2024, 3, 11), true, 1000, 0);                                      // after the as-of day
        AddTicket(id, new DateTime(2024, 3, 2), true, 1000, 0, status: 10);                           // not finished
        AddTicket(id, new DateTime(2024, 3, 2), true, 1000, 0, deleted: true);                        // deleted

        var client = await _app.LoginAsync();
        // In 50 + 980 + 7 + 40 = 1077, out 5 + 500 + 100 = 605, on hand 472.
        AssertStock(await GetAsync(client, $"{V2}/{id}?asOfDate=2024-03-10"), 1077, 605, 472);

        // Without an opening or receipt row a storage has no start, so nothing counts.
        var unopened = AddStorage("UNOPENED");
        AddTicket(unopened, new DateTime(2024, 3, 2), true, 1000, 0);
        AssertStock(await GetAsync(client, $"{V2}/{unopened}"), 0, 0, 0);
    }

    [Fact]
    public async Task V2_get_gives_the_storage_with_its_movements_and_ticket_history_up_to_the_date()
    {
        var id = AddStorage("HIST", new DateTime(2024, 5, 1), opening: 10);
        AddHistory(id, History(new DateTime(2024, 5, 9), null, amountOut: 1));
        AddTicket(id, new DateTime(2024, 5, 2, 8, 0, 0), true, 600, 100);
        AddTicket(id, new DateTime(2024, 5, 3, 8, 0, 0), false, 100, 300);
        AddTicket(id, new DateTime(2024, 5, 5, 10, 0, 0), true, 140, 100);    // on the as-of day: counted and listed
        AddTicket(id, new DateTime(2024, 4, 30), true, 1000, 0);
        AddTicket(id, new DateTime(2024, 5, 10), true, 1000, 0);

        var storage = await GetAsync(await _app.LoginAsync(), $"{V2}/{id}?asOfDate=2024-05-05&includeTicketHistory=true");
        Assert.Equal("HIST", storage["name"]!.ToString());
        // In 10 + 500 + 40 = 550, out 200, leaving 350; the movement on 9 May and the tickets of
        // 30 April and 10 May fall outside the range.
        AssertStock(storage, 550, 200, 350);
        // Only the opening row is listed, because the 9 May movement lies after the as-of date.
        Assert.Equal(new DateTime(2024, 5, 1), (DateTime)Assert.Single(storage["adjustmentHistory"]!)["documentDate"]!);
        var tickets = storage["ticketHistory"]!.OrderBy(ticket => (DateTime)ticket["ticketDate"]!).ToList();
        Assert.Equal(new[] { ("IN", 500m, "Weighbridge"), ("OUT", 200m, "Weighbridge"), ("IN", 40m, "Weighbridge") },
            tickets.Select(ticket => (ticket["direction"]!.ToString(), (decimal)ticket["amount"]!, ticket["departmentName"]!.ToString())));
        // Tickets added one after another carry consecutive numbers from the shared counter.
        Assert.Equal((int)tickets[0]["ticketNumber"]! + 1, (int)tickets[1]["ticketNumber"]!);

        // The ticket history starts at the earliest opening or receipt, not at the first row stored.
        var reopened = AddStorage("REOPENED");
        AddHistory(reopened, History(new DateTime(2024, 5, 3), MovementType.Receipt, amountIn: 5));
        // The opening on 1 May is stored after the 3 May receipt, so the ticket of 2 May is listed
        // only if the history starts at 1 May.
        AddHistory(reopened, History(new DateTime(2024, 5, 1), MovementType.Opening));
        AddTicket(reopened, new DateTime(2024, 5, 2, 8, 0, 0), true, 600, 100);
        var client = await _app.LoginAsync();
        Assert.Single((await GetAsync(client, $"{V2}/{reopened}?includeTicketHistory=true"))["ticketHistory"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{V2}/99999")).StatusCode);
    }

    [Fact]
    public async Task V1_lists_the_yards_storages_without_deleted_ones()
    {
        AddStorage("V1-LIVE");
        AddStorage("V1-GONE", deleted: true);
        var client = await _app.LoginAsync();
        var list = await GetAsync(client, "/api/scaleit/v1/storages/1?search=v1-");
        // v1 returns a plain array that leaves the deleted storage out unless showDeleted=true is
        // sent.
        Assert.Equal("V1-LIVE", Assert.Single(list)["name"]!.ToString());
        Assert.Equal(2, (await GetAsync(client, "/api/scaleit/v1/storages/1?search=v1-&showDeleted=true")).Count());
    }

    [Fact]
    public async Task Department_restrictions_limit_the_list_paging_counts_every_match_and_sessions_are_required()
    {
        var allowed = AddStorage("DEP-A");
        var other = AddStorage("DEP-B");
        using (var ctx = ContextBuilder.CreateW8Context(1))
        {
            // One restriction row ties department 1 to DEP-A alone.
            ctx.DepartmentStorageRestrictions.Add(new DepartmentStorageRestrictions { DepartmentId = 1, StorageId = allowed, RecordCreated = DateTime.Now, RecordEdited = DateTime.Now, RecordDeleted = false });
            ctx.SaveChanges();
        }
        var client = await _app.LoginAsync();
        Assert.Equal(allowed, (int)Assert.Single((await GetAsync(client, $"{V2}?search=dep-&departmentId=1"))["results"]!)["id"]!);
        // A department without restriction rows may use every storage.
        Assert.Equal(2, (await GetAsync(client, $"{V2}?search=dep-&departmentId=2"))["results"]!.Count());

        // Page 2 with a page size of 1 holds DEP-B; totalResults still counts both matches while
        // recordsReturned is 1.
        var page = await GetAsync(client, $"{V2}?search=dep-&pageSize=1&page=2");
        Assert.Equal(other, (int)Assert.Single(page["results"]!)["id"]!);
        Assert.Equal((2, 1), ((int)page["metaData"]!["totalResults"]!, (int)page["metaData"]!["recordsReturned"]!));

        var anonymous = _app.CreateClient();
        // Both the v2 list and the v1 list refuse a client without a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(V2)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/scaleit/v1/storages/1")).StatusCode);
    }
}
