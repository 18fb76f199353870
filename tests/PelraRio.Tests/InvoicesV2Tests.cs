/*
 * Runs the v2 invoices endpoints end to end over HTTP against the QuotesApp fixture. Each test
 * seeds clients, finished tickets, projects or quotes through Yard. It then calls the API as a
 * logged-in admin and checks both the JSON answer and the rows read back through Yard. Client,
 * Ticket and Create are the shared helpers for seeding and posting. xUnit shares the fixture
 * across every test of the class through IClassFixture, so rows made by one test stay visible to
 * the others. Tests that change department surtax settings or AppDBVersion put one setting back in
 * a finally block.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.Security.WeighingSystem;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

using static PelraRio.Tests.PelraRioApp;

namespace PelraRio.Tests;

/// <summary>v2 invoices: search, get, create from finished tickets, patch, delete, order searches and groups, support check, pay token.</summary>
public class InvoicesV2Tests : IClassFixture<QuotesApp>
{
    private const string Url = "/api/scaleit/v2/1/Invoices";
    /// <summary>
    /// Query string for order searches: a March 2024 window that contains Day, the date every
    /// seeded ticket is stamped with.
    /// </summary>
    private const string Range = "departmentId=1&fromDate=2024-03-01&toDate=2024-03-31";
    private static readonly DateTime Day = new(2024, 3, 10);
    /// <summary>
    /// Static, so every test of the class advances the same counter; each Ticket call
    /// pre-increments it, so the first ticket gets running number 7001.
    /// </summary>
    private static int _ticketNo = 7000;
    private readonly QuotesApp _app;

    public InvoicesV2Tests(QuotesApp app) => _app = app;

    /// <summary>
    /// Adds a client under the first client group and returns its id. RefNo is 200 plus the number
    /// of clients already present, so clients added one after another get rising RefNo values.
    /// </summary>
    private static int Client(string name) => Yard(ctx => ctx.Clients.Add(new Clients { Name = name, RefNo = 200 + ctx.Clients.Count(), CompanyId = 1,
        ClientGroupId = ctx.ClientGroups.First().Id, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;

    /// <summary>A finished ticket of department 1 with one line per net amount at the given VAT percent.</summary>
    private static int Ticket(int? clientId, decimal vat, params decimal[] amounts) => Ticket(clientId, null, null, vat, amounts);

    /// <summary>
    /// Every line gets the same VAT percent and each amount becomes one line's BaseAmount. For
    /// example, vat 25 with a single 200 is the ticket the first test expects to invoice at 250.
    /// </summary>
    private static int Ticket(int? clientId, int? projectId, int? externalOrderId, decimal vat, params decimal[] amounts) => Yard(ctx =>
    {
        var order = new Orders { DepartmentId = 1, DepRunningNo = ++_ticketNo, Status = 2, S1DateTime = Day, S2DateTime = Day, RecordCreated = Day, RecordEdited = Day,
            RecordDeleted = false, ClientId = clientId, ProjectId = projectId, ExternalOrderId = externalOrderId };
        foreach (var amount in amounts)
            order.OrderLines.Add(new OrderLines { BaseAmount = amount, Vatpercent = vat, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false });
        return ctx.Orders.Add(order).Entity;
    }).Id;

    /// <summary>
    /// Posts a create request and has Json check for 201 Created. It returns the results array,
    /// which holds one entry per invoice made.
    /// </summary>
    private static async Task<JArray> Create(HttpClient client, object request) => (JArray)(await Json(await client.PostAsJsonAsync(Url, request), Created))["results"]!;

    [Fact]
    public async Task Invoices_two_clients_tickets_with_their_totals_numbers_and_lists_them()
    {
        var admin = await _app.LoginAsync();
        int a = Client("Invoice A"), b = Client("Invoice B");
        // Expected totals: client A has 100 + 30 + 20 = 150 at 0 % VAT; client B has 200 at 25 %,
        // so 200 × 1.25 = 250.
        int a1 = Ticket(a, 0, 100m), a2 = Ticket(a, 0, 30m, 20m), b1 = Ticket(b, 25, 200m);
        // Read before creating, so the two new numbers can be checked as next and next + 1.
        var next = (long)(await Json(await admin.GetAsync($"{Url}/NextInvoiceNumber"), OK))["nextInvoiceNumber"]!;

        // Type 2 makes one invoice per listed client; the one-day margin on each side of Day takes
        // in all three tickets.
        var invoices = await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { a, b }, FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) });
        var byClient = invoices.ToDictionary(inv => (string)inv["clientName"]!);
        Assert.Equal((150m, 250m), ((decimal)byClient["Invoice A"]["invoiceAmount"]!, (decimal)byClient["Invoice B"]["invoiceAmount"]!));
        // The numbers are consecutive, but which client gets which one isn't fixed, so both lists
        // are sorted before comparing.
        Assert.Equal(new[] { next, next + 1 }, invoices.Select(inv => (long)inv["invoiceNumber"]!).Order());
        Assert.All(invoices, inv => Assert.Equal("Unpaid", (string)inv["status"]!));

        var idA = (int)byClient["Invoice A"]["id"]!;
        var one = await Json(await admin.GetAsync($"{Url}/{idA}"), OK);
        Assert.Equal(new[] { a1, a2 }, one["orders"]!.Select(o => (int)o["id"]!).Order());
        // Made without a payment type, the invoice reads as Other; a part paid by Visa adds Visa.
        Assert.Equal(new[] { PaymentTypes.Other }, one["paymentType"]!.Select(t => (PaymentTypes)(int)t));
        await Json(await admin.PostAsJsonAsync("/api/telretia/v2/1/payments", new[] { new { PaymentType = "Visa", ApplyToEntity = 0, EntityIds = new[] { idA }, Amount = 10m, DepartmentId = 1 } }), Created);
        var paid = await Json(await admin.GetAsync($"{Url}/{idA}"), OK);
        Assert.Equal(new[] { PaymentTypes.Other, PaymentTypes.Visa }, paid["paymentType"]!.Select(t => (PaymentTypes)(int)t));
        var found = await Json(await admin.GetAsync($"{Url}?clientId={b}"), OK);
        // The listed invoice number leads back to ticket b1 through Orders.InvoiceNumber, so
        // creating an invoice stamps its number on each of its tickets.
        Assert.Equal(b1, Yard(ctx => ctx.Orders.Single(o => o.InvoiceNumber == (string)found["results"]![0]!["invoiceNumber"]!).Id));
        Assert.Equal("Invoice B", (string)found["results"]![0]!["client"]!["name"]!);
        // Looks up tickets by invoice number; only b1 carries the number of client B's invoice.
        var byNumber = await Json(await admin.GetAsync($"{Url}/SearchOrders?invoiceNumber={byClient["Invoice B"]["invoiceNumber"]}"), OK);
        Assert.Equal(b1, (int)byNumber["results"]!.Single()["ticketId"]!);
        await Json(await admin.GetAsync($"{Url}/99999"), NotFound);

        // Invoiced tickets are no longer offered for invoicing.
        var open = await Json(await admin.GetAsync($"{Url}/SearchOrders?{Range}"), OK);
        Assert.DoesNotContain(open["results"]!, o => new[] { a1, a2, b1 }.Contains((int)o["ticketId"]!));
    }

    [Fact]
    public async Task Numbering_follows_the_highest_number_and_refuses_one_in_use()
    {
        var admin = await _app.LoginAsync();
        int c = Client("Numbered");
        int t1 = Ticket(c, 0, 10m), t2 = Ticket(c, 0, 20m), t3 = Ticket(c, 0, 30m);
        // One invoice per ticket from the given start; "999" stored next to "1000" must not win as text.
        Yard(ctx => ctx.Invoices.Add(new Invoices { InvoiceNumber = "999", RefNo = 500, Status = "Unpaid", RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }));
        // Type 1 invoices the listed tickets by id, one invoice per ticket. Because the seeded row
        // holds RefNo 500, the new invoices get RefNo 501 and 502, and they get numbers 1000 and
        // 1001 counting from the given start.
        var invoices = await Create(admin, new { DepartmentId = 1, Type = 1, StartingInvoiceNumber = "1000", OrderIds = new[] { t1, t2 } });
        Assert.Equal(new[] { "1000", "1001" }, invoices.Select(inv => (string)inv["invoiceNumber"]!).Order());
        Assert.Equal(new[] { 501, 502 }, invoices.Select(inv => (int)inv["refNo"]!).Order());
        // The next number follows the highest numeric one, 1001 + 1 = 1002, and not the textually
        // largest "999".
        Assert.Equal(1002, (long)(await Json(await admin.GetAsync($"{Url}/NextInvoiceNumber"), OK))["nextInvoiceNumber"]!);

        // Starting at 1000 again collides with the invoice made above, so the request is refused
        // with 400.
        await Json(await admin.PostAsJsonAsync(Url, new { DepartmentId = 1, Type = 1, StartingInvoiceNumber = "1000", OrderIds = new[] { t3 } }), BadRequest);
        // Unlike the Type 2 request in the first test, this one carries no FromDate or ToDate, and
        // it is refused with 400.
        await Json(await admin.PostAsJsonAsync(Url, new { DepartmentId = 1, Type = 2, ClientIds = new[] { c } }), BadRequest);
    }

    [Fact]
    public async Task Patch_marks_paid_once_and_delete_frees_the_tickets()
    {
        var admin = await _app.LoginAsync();
        int t = Ticket(Client("Patched"), 0, 40m);
        var id = (int)(await Create(admin, new { DepartmentId = 1, Type = 1, OrderIds = new[] { t } }))[0]["id"]!;

        // Lowercase status and payment type are accepted. The answer and the stored row show them
        // as Paid and Card, and paymentType reads back as CreditCard.
        var paid = await Json(await admin.PatchAsJsonAsync($"{Url}/{id}", new { Status = "paid", PaymentType = "card", Remarks = "settled" }), OK);
        Assert.Equal(("Paid", "settled", "Card"), ((string)paid["status"]!, (string)paid["remarks"]!, Yard(ctx => ctx.Invoices.Find(id)!.PaymentType)));
        Assert.Equal(new[] { PaymentTypes.CreditCard }, paid["paymentType"]!.Select(t => (PaymentTypes)(int)t));
        Assert.NotNull((DateTime?)paid["completedDate"]);
        // Once an invoice is paid, setting it back to unpaid answers 409 Conflict.
        await Json(await admin.PatchAsJsonAsync($"{Url}/{id}", new { Status = "unpaid" }), Conflict);

        // The delete is soft: the invoice row stays with RecordDeleted set. Its ticket loses the
        // invoice number, so it can be invoiced again.
        await Json(await admin.DeleteAsync($"{Url}/DeleteInvoice/{id}"), NoContent);
        Assert.Null(Yard(ctx => ctx.Orders.Find(t)!.InvoiceNumber));
        Assert.True(Yard(ctx => ctx.Invoices.Find(id)!.RecordDeleted));
        // An invoice number that is not a number doesn't stop the list's numeric sort.
        Yard(ctx => ctx.Invoices.Add(new Invoices { InvoiceNumber = "Q-1", RefNo = 600, Status = "Unpaid", RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }));
        // The DESC list still answers 200 with the non-numeric Q-1 present, and it leaves out the
        // deleted invoice.
        var search = await Json(await admin.GetAsync($"{Url}?orderDirection=DESC"), OK);
        Assert.DoesNotContain(search["results"]!, inv => (int)inv["id"]! == id);
        await Json(await admin.DeleteAsync($"{Url}/DeleteInvoice/99999"), NotFound);

        // An invoice paid by two payments of its own takes both with it.
        var twice = (int)(await Create(admin, new { DepartmentId = 1, Type = 1, OrderIds = new[] { Ticket(Client("Paid twice"), 0, 100m) } }))[0]["id"]!;
        // Two Cash payments of 40 and 60 together settle the invoice of the 100 ticket.
        foreach (var amount in new[] { 40m, 60m })
            await Json(await admin.PostAsJsonAsync("/api/telretia/v2/1/payments", new[] { new { PaymentType = "Cash", ApplyToEntity = 0, EntityIds = new[] { twice }, Amount = amount } }), Created);
        await Json(await admin.DeleteAsync($"{Url}/DeleteInvoice/{twice}"), NoContent);
        // Every payment linked to the invoice through PaymentDetails has RecordDeleted set after
        // the invoice delete.
        Assert.All(Yard(ctx => ctx.PaymentDetails.Where(detail => detail.InvoiceID == twice).Select(detail => detail.Payment.RecordDeleted).ToList()), Assert.True);
    }

    [Fact]
    public async Task Searches_orders_and_groups_them_by_client_project_and_PO()
    {
        var admin = await _app.LoginAsync();
        int c = Client("Grouped");
        // Address2 holds the PO text that the ProjectPO grouping below matches on and shows as the
        // group name.
        var project = Yard(ctx => ctx.Projects.Add(new Projects { Name = "Site 9", RefNo = 9, Address2 = "PO-77", ClientId = c, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;
        // 10 at 0 % plus 100 at 10 % gives 10 + 110 = 120, the total each grouping must report.
        int t1 = Ticket(c, project, null, 0, 10m), t2 = Ticket(c, project, null, 10, 100m);

        // entityIds repeats once per ticket and limits the search to these two tickets.
        var orders = await Json(await admin.GetAsync($"{Url}/SearchOrders?{Range}&entityIds={t1}&entityIds={t2}"), OK);
        Assert.Equal(2, (int)orders["metaData"]!["totalResults"]!);

        // Each grouping is chosen by its route segment, which also works in lowercase ("project").
        // It is filtered by its own key: the client id, the project id, or the PO text itself.
        foreach (var (groupBy, id, name) in new[] { ("Client", $"{c}", "Grouped"), ("project", $"{project}", "Site 9"), ("ProjectPO", "PO-77", "PO-77") })
        {
            var group = (await Json(await admin.GetAsync($"{Url}/SearchOrders/{groupBy}?{Range}&includeTickets=true&entityIds={id}"), OK))["results"]!.Single();
            Assert.Equal((name, 2, 120m), ((string)group["groupObjectName"]!, (int)group["numberOfTickets"]!, (decimal)group["ticketTotalPrice"]!));
            Assert.Equal(new[] { t1, t2 }, group["tickets"]!.Select(o => (int)o["id"]!).Order());
        }
        // An unknown grouping answers 404, and a grouped search without fromDate and toDate
        // answers 400.
        await Json(await admin.GetAsync($"{Url}/SearchOrders/Vehicle?{Range}"), NotFound);
        await Json(await admin.GetAsync($"{Url}/SearchOrders/Client?departmentId=1"), BadRequest);
    }

    [Fact]
    public async Task Invoices_a_quote_and_mails_its_client()
    {
        var admin = await _app.LoginAsync();
        // The quote is seeded as already having a ticket (Processed HasTicket); invoicing it moves
        // it to Invoiced, as checked below.
        var quote = Yard(ctx => ctx.ExternalOrders.Add(new ExternalOrders { OrderNo = "Q-42", RecordType = "5", ClientName = "Quote Client",
            ClientEmail = "quote@example.com", Processed = ExternalOrderStatus.HasTicket, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;
        // The ticket has no client and is tied to the quote only through ExternalOrderId, yet the
        // invoice takes the quote's client name.
        int t = Ticket(null, null, quote, 0, 75m);

        var group = (await Json(await admin.GetAsync($"{Url}/SearchOrders/QuotePreOrder?{Range}&entityIds={quote}"), OK))["results"]!.Single();
        Assert.Equal(("Q-42", 75m), ((string)group["groupObjectName"]!, (decimal)group["ticketTotalPrice"]!));

        // Type 6 invoices by quote id through ExternalOrderIds.
        var invoice = (await Create(admin, new { DepartmentId = 1, Type = 6, ExternalOrderIds = new[] { quote }, FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) })).Single();
        Assert.Equal((75m, "Quote Client"), ((decimal)invoice["invoiceAmount"]!, (string)invoice["clientName"]!));
        Assert.Equal((string)invoice["invoiceNumber"]!, Yard(ctx => ctx.Orders.Find(t)!.InvoiceNumber));
        Assert.Equal(ExternalOrderStatus.Invoiced, Yard(ctx => ctx.ExternalOrders.Find(quote)!.Processed));
        // The last mail the fixture recorded must go to the quote's address and name the quote
        // number in its subject.
        var mail = _app.ReadMails().Last();
        Assert.Contains("quote@example.com", mail.ToString());
        Assert.Contains("Q-42", (string)mail["subject"]!);
    }

    [Theory]
    // Threshold 1000 at 10 %: tickets with VAT bases 800 and 700 give 0 + 50 on the part above it,
    // or 80 + 20 up to it; per ticket and for the whole document alike.
    [InlineData(0, "0", 0, 50)]
    [InlineData(0, "1", 0, 50)]
    [InlineData(1, "0", 80, 20)]
    [InlineData(1, "1", 80, 20)]
    public async Task Surtax_is_split_across_the_invoice_tickets(int type, string documentRounding, decimal first, decimal second)
    {
        var admin = await _app.LoginAsync();
        // These four department settings drive surtax; type and rounding vary per case, while
        // threshold and rate stay fixed.
        Setting("DepartmentSurtaxType", $"{type}");
        Setting("DepartmentSurtaxThreshold", "1000");
        Setting("DepartmentSurtaxRate", "10");
        Setting("UseDocumentLevelRounding", documentRounding);
        try
        {
            int c = Client("Surtax"), t1 = Ticket(c, 10, 800m), t2 = Ticket(c, 10, 700m);
            var invoice = (await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { c }, RecalculateSurtaxOnInvoice = true,
                FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) })).Single();
            Assert.Equal((first, second), Yard(ctx => (ctx.Orders.Find(t1)!.Surtax, ctx.Orders.Find(t2)!.Surtax)));
            // Net 800 + 700 = 1500 plus 10 % VAT is 1650, and the surtax of both tickets comes on
            // top.
            Assert.Equal(1650m + first + second, (decimal)invoice["invoiceAmount"]!);
        }
        finally
        {
            // Only the rate is put back, and this happens even when an assertion throws.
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
            // The 100 cap is the 1000 threshold at the 10 % rate. t3's 100 lies wholly beyond the
            // 1000 that t1 and t2 already reach.
            int c = Client("Surtax cap"), t1 = Ticket(c, 10, 500.05m), t2 = Ticket(c, 10, 499.95m), t3 = Ticket(c, 10, 100m);
            await Create(admin, new { DepartmentId = 1, Type = 2, ClientIds = new[] { c }, RecalculateSurtaxOnInvoice = true,
                FromDate = Day.AddDays(-1), ToDate = Day.AddDays(1) });
            Assert.Equal((50.01m, 49.99m, 0m), Yard(ctx => (ctx.Orders.Find(t1)!.Surtax, ctx.Orders.Find(t2)!.Surtax, ctx.Orders.Find(t3)!.Surtax)));
        }
        finally
        {
            Setting("DepartmentSurtaxRate", "0");
        }
    }

    [Fact]
    public async Task Pay_token_carries_the_invoice_and_the_support_check_follows_the_database_version()
    {
        var admin = await _app.LoginAsync();
        // The pay token carries the department's merchant id, so the id is set before the invoice
        // is made.
        Yard(ctx => ctx.Departments.Find(1)!.TelreTiaPayMerchantID = "M-1");
        int t = Ticket(Client("Token"), 0, 60m);
        var id = (int)(await Create(admin, new { DepartmentId = 1, Type = 1, OrderIds = new[] { t } }))[0]["id"]!;

        var token = (string)(await Json(await admin.GetAsync($"{Url}/{id}/PaymentToken"), OK))["w8Token"]!;
        // The token decrypts with W8Security to JSON holding the invoice id, the amount, the
        // merchant id and the location id.
        var content = JObject.Parse(new W8Security().Decrypt(token));
        Assert.Equal((id, 60m, "M-1", 1), ((int)content["InvoiceId"]!, (decimal)content["Amount"]!, (string)content["MerchantId"]!, (int)content["IW8LocationId"]!));
        await Json(await admin.GetAsync($"{Url}/99999/PaymentToken"), NotFound);

        Assert.True((bool)(await Json(await admin.GetAsync($"{Url}/SupportCheck"), OK))["isSupported"]!);
        // 6.23.01 is newer than the 6.22.08 put back below. At that version v2 reports itself
        // unsupported, points to the v3 Invoices endpoint, and the list answers 409.
        Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.23.01");
        try
        {
            var check = await Json(await admin.GetAsync($"{Url}/SupportCheck"), OK);
            Assert.False((bool)check["isSupported"]!);
            Assert.EndsWith("/v3/:locationId/Invoices", (string)check["actionData"]!["endpoint"]!);
            await Json(await admin.GetAsync(Url), Conflict);
        }
        finally
        {
            Yard(ctx => ctx.AppSettings.Single(s => s.Name == "AppDBVersion").Value = "6.22.08");
        }
        // A client without a session is refused with 401.
        await Json(await _app.CreateClient().GetAsync(Url), Unauthorized);
    }
}
