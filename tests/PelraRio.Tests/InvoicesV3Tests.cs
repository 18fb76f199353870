/*
 * Runs the v3 invoices endpoints over HTTP against the QuotesApp fixture, with client, ticket and
 * create helpers of its own. Rows are seeded through Yard and requests go out as a logged-in
 * admin. Results are checked both in the JSON and in the rows read back. Where v3 differs from v2,
 * the asserts show it: the next number comes back as "result", create requests carry a DueDate, a
 * quote ends as Processed, and deleting a paid invoice needs refundAllPayments. The last tests
 * change AppDBVersion or add a user to the settings database to check refusals.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

using static PelraRio.Tests.PelraRioApp;

namespace PelraRio.Tests;

/// <summary>v3 invoices: list, get, create, patch, delete with refunds, order searches, next number, support check, invoice payments.</summary>
public class InvoicesV3Tests : IClassFixture<QuotesApp>
{
    private const string Url = "/api/telretia/v3/1/Invoices";
    private const string Range = "departmentId=1&fromDate=2024-03-01&toDate=2024-03-31";
    private static readonly DateTime Day = new(2024, 3, 10);
    /// <summary>
    /// Shared by every test of the class; each Ticket call pre-increments it, so the first ticket
    /// gets running number 9001.
    /// </summary>
    private static int _ticketNo = 9000;
    private readonly QuotesApp _app;

    public InvoicesV3Tests(QuotesApp app) => _app = app;

    /// <summary>
    /// RefNo is 300 plus the number of clients already present.
    /// </summary>
    private static int Client(string name) => Yard(ctx => ctx.Clients.Add(new Clients { Name = name, RefNo = 300 + ctx.Clients.Count(), CompanyId = 1,
        ClientGroupId = ctx.ClientGroups.First().Id, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;

    /// <summary>A finished ticket of department 1 with its client's name copied on it and one line per net amount, no VAT.</summary>
    private static int Ticket(int? clientId, int? externalOrderId, params decimal[] amounts) => Yard(ctx =>
    {
        var order = new Orders { DepartmentId = 1, DepRunningNo = ++_ticketNo, Status = 2, S1DateTime = Day, S2DateTime = Day, RecordCreated = Day, RecordEdited = Day,
            RecordDeleted = false, ClientId = clientId, ClientName = ctx.Clients.Find(clientId)?.Name, ExternalOrderId = externalOrderId };
        foreach (var amount in amounts)
            order.OrderLines.Add(new OrderLines { BaseAmount = amount, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false });
        return ctx.Orders.Add(order).Entity;
    }).Id;

    private static async Task<JArray> Create(HttpClient client, object request) => (JArray)(await Json(await client.PostAsJsonAsync(Url, request), Created))["results"]!;

    [Fact]
    public async Task Creates_client_invoices_then_lists_gets_and_numbers_them()
    {
        var admin = await _app.LoginAsync();
        int a = Client("V3 A"), b = Client("V3 B");
        int a1 = Ticket(a, null, 100m), a2 = Ticket(a, null, 30m, 20m), b1 = Ticket(b, null, 200m);
        // The v3 next-number endpoint answers under result, where v2 uses nextInvoiceNumber.
        var next = (long)(await Json(await admin.GetAsync($"{Url}/NextInvoiceNumber"), OK))["result"]!;

        var open = await Json(await admin.GetAsync($"{Url}/SearchOrders?{Range}"), OK);
        // Other tests' tickets may also fall within Range, so the check is only that these three
        // are among the results.
        Assert.Superset(new HashSet<int> { a1, a2, b1 }, open["results"]!.Select(o => (int)o["ticketId"]!).ToHashSet());
        // Client grouping with tickets included: for V3 A that is 100 + 30 + 20 = 150 over two
        // tickets.
        var group = (await Json(await admin.GetAsync($"{Url}/SearchOrders/client?{Range}&includeTickets=true&entityIds={a}"), OK))["results"]!.Single();
        Assert.Equal(("V3 A", 2, 150m), ((string)group["groupObjectName"]!, (int)group["numberOfTickets"]!, (decimal)group["ticketTotalPrice"]!));

        // B's 200 carries no VAT here, so its invoice is 200, where the v2 suite expects 250.
        var invoices = await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { a, b }, DueDate = Day.AddDays(30), FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) });
        var byClient = invoices.ToDictionary(inv => (string)inv["clientName"]!);
        Assert.Equal((150m, 200m), ((decimal)byClient["V3 A"]["invoiceAmount"]!, (decimal)byClient["V3 B"]["invoiceAmount"]!));
        Assert.Equal(new[] { next, next + 1 }, invoices.Select(inv => (long)inv["invoiceNumber"]!).Order());
        // Once invoiced, a1 drops out of the open-ticket search.
        Assert.Empty((await Json(await admin.GetAsync($"{Url}/SearchOrders?{Range}&entityIds={a1}"), OK))["results"]!);

        var idA = (int)byClient["V3 A"]["id"]!;
        var one = await Json(await admin.GetAsync($"{Url}/{idA}"), OK);
        Assert.Equal(new[] { a1, a2 }, one["orders"]!.Select(o => (int)o["id"]!).Order());
        var list = await Json(await admin.GetAsync($"{Url}?clientId={b}"), OK);
        Assert.Equal("V3 B", (string)list["results"]!.Single()["clientName"]!);
        // An invoice number that is not a number doesn't stop the list's numeric sort.
        Yard(ctx => ctx.Invoices.Add(new Invoices { InvoiceNumber = "Q-1", RefNo = 600, Status = "Unpaid", RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }));
        // Only the 200 answer is checked.
        await Json(await admin.GetAsync($"{Url}?orderDirection=ASC"), OK);
        var byNumber = await Json(await admin.GetAsync($"{Url}/SearchOrders?invoiceNumber={byClient["V3 B"]["invoiceNumber"]}"), OK);
        Assert.Equal(b1, (int)byNumber["results"]!.Single()["ticketId"]!);

        await Json(await admin.GetAsync($"{Url}/99999"), NotFound);
        // With no date range and a DueDate equal to Day, the create is refused with 400.
        await Json(await admin.PostAsJsonAsync(Url, new { DepartmentId = 1, Type = 2, ClientIds = new[] { a }, DueDate = Day }), BadRequest);
        await Json(await admin.GetAsync($"{Url}/SearchOrders/Vehicle?{Range}"), NotFound);
        // A plain ticket search without fromDate and toDate answers 400.
        await Json(await admin.GetAsync($"{Url}/SearchOrders?departmentId=1"), BadRequest);
    }

    [Fact]
    public async Task Invoicing_a_quote_mails_its_client()
    {
        var admin = await _app.LoginAsync();
        var quote = Yard(ctx => ctx.ExternalOrders.Add(new ExternalOrders { OrderNo = "Q-77", RecordType = "5", ClientName = "V3 Quote",
            ClientEmail = "v3quote@example.com", Processed = ExternalOrderStatus.HasTicket, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;
        int t = Ticket(null, quote, 75m);

        // A one-day range, with both ends at Day, still takes the ticket stamped at Day.
        var invoice = (await Create(admin, new { DepartmentId = 1, Type = 6, ExternalOrderIds = new[] { quote }, DueDate = Day, FromDate = Day, ToDate = Day })).Single();
        Assert.Equal((75m, "V3 Quote"), ((decimal)invoice["invoiceAmount"]!, (string)invoice["clientName"]!));
        Assert.Equal((string)invoice["invoiceNumber"]!, Yard(ctx => ctx.Orders.Find(t)!.InvoiceNumber));
        // v3 leaves the quote Processed, where the v2 suite expects Invoiced.
        Assert.Equal(ExternalOrderStatus.Processed, Yard(ctx => ctx.ExternalOrders.Find(quote)!.Processed));
        // Any mail recorded by the fixture will do, as long as it matches both the address and the
        // quote number.
        Assert.Contains(_app.ReadMails(), mail => mail.ToString().Contains("v3quote@example.com") && ((string)mail["subject"]!).Contains("Q-77"));
    }

    [Fact]
    public async Task Patch_then_delete_refuses_a_paid_invoice_until_its_payments_are_refunded()
    {
        var admin = await _app.LoginAsync();
        int c = Client("V3 Paid"), t = Ticket(c, null, 40m);
        var invoice = (await Create(admin, new { DepartmentId = 1, Type = 1, OrderIds = new[] { t }, DueDate = Day }))[0];
        int id = (int)invoice["id"]!;

        // The patch changes only the remarks and the due date, and the answer echoes both.
        var patched = await Json(await admin.PatchAsJsonAsync($"{Url}/{id}", new { Remarks = "call first", DueDate = Day.AddDays(5) }), OK);
        Assert.Equal(("call first", Day.AddDays(5)), ((string)patched["remarks"]!, (DateTime)patched["dueDate"]!));
        await Json(await admin.PatchAsJsonAsync($"{Url}/99999", new { Remarks = "x" }), NotFound);

        // The v3 payment request sends PaymentType as the enum value, where the v2 tests send
        // text. The payment id is kept so its refund can be found later.
        var paid = await Json(await admin.PostAsJsonAsync("/api/telretia/v3/1/payments", new[] { new { PaymentType = PaymentTypes.Cash, ApplyToEntity = 0, EntityIds = new[] { id }, Amount = 40m } }), Created);
        var payment = (int)paid["results"]![0]!["payment"]!["id"]!;
        Assert.Equal(new[] { PaymentTypes.Cash }, (await Json(await admin.GetAsync($"{Url}/{id}"), OK))["paymentType"]!.Select(t => (PaymentTypes)(int)t));
        var payments = await Json(await admin.GetAsync($"{Url}/{id}/Payments"), OK);
        Assert.Equal((payment, 40m), ((int)payments["results"]!.Single()["id"]!, (decimal)payments["results"]![0]!["netAmount"]!));
        await Json(await admin.GetAsync($"{Url}/99999/Payments"), NotFound);

        // A paid invoice is refused with 400 and stays undeleted.
        await Json(await admin.DeleteAsync($"{Url}/{id}"), BadRequest);
        Assert.False(Yard(ctx => ctx.Invoices.Find(id)!.RecordDeleted));

        // With refundAllPayments the delete succeeds. The invoice is soft-deleted and the ticket
        // loses its invoice number. A refund row pointing at the payment through RefundForID is
        // written.
        await Json(await admin.DeleteAsync($"{Url}/{id}?refundAllPayments=true"), NoContent);
        Assert.True(Yard(ctx => ctx.Invoices.Find(id)!.RecordDeleted));
        Assert.Null(Yard(ctx => ctx.Orders.Find(t)!.InvoiceNumber));
        Assert.True(Yard(ctx => ctx.Payments.Any(p => p.RefundForID == payment)));
        await Json(await admin.DeleteAsync($"{Url}/99999"), NotFound);
    }

    [Theory]
    // The department settings mean what they mean in v2: threshold 1000 at 10 %, tickets with VAT
    // bases 800 and 700 give 0 + 50 on the part above it (0), or 80 + 20 up to it (1).
    [InlineData(0, "0", 0, 50)]
    [InlineData(0, "1", 0, 50)]
    [InlineData(1, "0", 80, 20)]
    [InlineData(1, "1", 80, 20)]
    public async Task Surtax_is_split_across_the_invoice_tickets(int type, string documentRounding, decimal first, decimal second)
    {
        var admin = await _app.LoginAsync();
        Setting("DepartmentSurtaxType", $"{type}");
        Setting("DepartmentSurtaxThreshold", "1000");
        Setting("DepartmentSurtaxRate", "10");
        Setting("UseDocumentLevelRounding", documentRounding);
        try
        {
            int c = Client("V3 Surtax"), t1 = Ticket(c, null, 800m), t2 = Ticket(c, null, 700m);
            // Ticket makes lines without VAT, so both tickets' lines get 10 % before invoicing.
            // The block returns 0 only so the lambda yields a value, as every other lambda given
            // to Yard here does.
            Yard(ctx => { ctx.OrderLines.Where(l => l.OrderId == t1 || l.OrderId == t2).ToList().ForEach(l => l.Vatpercent = 10); return 0; });
            var invoice = (await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { c }, RecalculateSurtaxOnInvoice = true,
                DueDate = Day.AddDays(30), FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) })).Single();
            Assert.Equal((first, second), Yard(ctx => (ctx.Orders.Find(t1)!.Surtax, ctx.Orders.Find(t2)!.Surtax)));
            // The same 1650 = (800 + 700) × 1.1 as in v2, plus the surtax of both tickets.
            Assert.Equal(1650m + first + second, (decimal)invoice["invoiceAmount"]!);
        }
        finally
        {
            Setting("DepartmentSurtaxRate", "0");
        }
    }

    [Fact]
    public async Task Surtax_capped_by_rounding_leaves_later_tickets_at_zero()
    {
        // 500.05 and 499.95 round to 50.01 + 50.00, 0.01 over the 100 cap: the second gives it back
        // (49.99) and the third ticket, past the threshold, gets none.
        var admin = await _app.LoginAsync();
        Setting("DepartmentSurtaxType", "1");
        Setting("DepartmentSurtaxThreshold", "1000");
        Setting("DepartmentSurtaxRate", "10");
        Setting("UseDocumentLevelRounding", "0");
        try
        {
            int c = Client("V3 Surtax cap"), t1 = Ticket(c, null, 500.05m), t2 = Ticket(c, null, 499.95m), t3 = Ticket(c, null, 100m);
            // All three tickets' lines get 10 % VAT, so t3 enters the surtax split after t1 and t2
            // have used up the threshold.
            Yard(ctx => { ctx.OrderLines.Where(l => l.OrderId == t1 || l.OrderId == t2 || l.OrderId == t3).ToList().ForEach(l => l.Vatpercent = 10); return 0; });
            await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { c }, RecalculateSurtaxOnInvoice = true,
                DueDate = Day.AddDays(30), FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) });
            Assert.Equal((50.01m, 49.99m, 0m), Yard(ctx => (ctx.Orders.Find(t1)!.Surtax, ctx.Orders.Find(t2)!.Surtax, ctx.Orders.Find(t3)!.Surtax)));
        }
        finally
        {
            Setting("DepartmentSurtaxRate", "0");
        }
    }

    [Fact]
    public async Task An_older_yard_database_is_refused_and_the_support_check_says_why()
    {
        var admin = await _app.LoginAsync();
        Assert.True((bool)(await Json(await admin.GetAsync($"{Url}/SupportCheck"), OK))["isSupported"]!);
        // 6.21.01 is older than the 6.22.08 put back below. At that version the check says
        // unsupported, and neither the list nor the next number answers 200.
        Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.21.01");
        try
        {
            Assert.False((bool)(await Json(await admin.GetAsync($"{Url}/SupportCheck"), OK))["isSupported"]!);
            Assert.NotEqual(OK, (await admin.GetAsync(Url)).StatusCode);
            Assert.NotEqual(OK, (await admin.GetAsync($"{Url}/NextInvoiceNumber")).StatusCode);
        }
        finally
        {
            Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.22.08");
        }
        // Location 999 is unknown to the route and answers 404.
        await Json(await admin.GetAsync($"/api/telretia/v3/999/Invoices/SupportCheck"), NotFound);
        await Json(await _app.CreateClient().GetAsync(Url), Unauthorized);
    }

    [Fact]
    public async Task The_invoice_list_refuses_a_role_without_read_on_invoices()
    {
        // The user and its link to location 1 go straight into the settings database. SaveChanges
        // runs twice because the link needs user.Id, which the first save fills in.
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            var user = new IW8Users { Email = "noread@yard.test", Password = "pw", RecordCreated = DateTime.UtcNow };
            ctx.IW8Users.Add(user);
            ctx.SaveChanges();
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = 1, RecordCreated = DateTime.UtcNow,
                AccountPermissions = "{\"PermissionName\":\"No reading\",\"DefaultPermission\":11}" });
            ctx.SaveChanges();
        }
        var client = _app.CreateClient();
        // Logs in through the v2 session endpoint and sends the session key as a Bearer token on
        // later requests.
        var session = await Json(await client.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "noread@yard.test", Password = "pw" }), Created);
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {session["sessionKey"]}");
        // With this role the user gets a session, but the invoice list answers 403.
        await Json(await client.GetAsync(Url), Forbidden);
    }
}
