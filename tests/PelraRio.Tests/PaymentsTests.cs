/*
 * Exercises the v2 and v3 payments endpoints over HTTP against the PelraRioApp fixture; the
 * theories run once per version route. Tests seed clients, tickets and invoices through Yard and
 * post payment or refund requests. They then check the JSON results along with the invoice, ticket
 * and client balance rows read back. Requests go in as arrays and come back as per-item results
 * with isSuccessful. The refund batch test shows an earlier success surviving a later failure. The
 * static _no counter supplies client names, reference numbers, ticket running numbers and invoice
 * numbers alike.
 */
using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

using static PelraRio.Tests.PelraRioApp;

namespace PelraRio.Tests;

/// <summary>v2 and v3 payments: record against invoices, orders and client balances, list, get, refund, processing fee, demo mode.</summary>
public class PaymentsTests : IClassFixture<PelraRioApp>
{
    private const string V2 = "/api/telretia/v2/1/payments", V3 = "/api/telretia/v3/1/payments";
    /// <summary>
    /// The ApplyToEntity and EntityType codes (Invoice, Order, Balance) and the PaymentType codes
    /// (Cash, ClientBalance, Visa), as the requests send them.
    /// </summary>
    private const int Invoice = 0, Order = 1, Balance = 2, Cash = 1, ClientBalance = 5, Visa = 9;
    private static readonly DateTime Day = new(2024, 3, 10);
    private static int _no = 9000;
    private readonly PelraRioApp _app;

    public PaymentsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Name and RefNo both take the next _no, so every client gets a name of its own.
    /// </summary>
    private static int Client(decimal balance = 0) => Yard(ctx => ctx.Clients.Add(new Clients { Name = $"Payer {++_no}", RefNo = _no, CompanyId = 1, Balance = balance,
        ClientGroupId = ctx.ClientGroups.First().Id, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;

    /// <summary>A finished ticket of department 1 with one line of the given amount, on the invoice number if given.</summary>
    private static int Ticket(int client, decimal amount, string? invoiceNumber = null) => Yard(ctx =>
    {
        var order = new Orders { DepartmentId = 1, DepRunningNo = ++_no, Status = 2, S1DateTime = Day, S2DateTime = Day, RecordCreated = Day, RecordEdited = Day,
            RecordDeleted = false, ClientId = client, InvoiceNumber = invoiceNumber };
        order.OrderLines.Add(new OrderLines { BaseAmount = amount, Vatpercent = 0, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false });
        return ctx.Orders.Add(order).Entity;
    }).Id;

    /// <summary>An unpaid invoice of one client over tickets of the given amounts; returns the invoice and ticket ids.</summary>
    private static (int Invoice, int[] Tickets) InvoiceOf(int client, params decimal[] amounts)
    {
        // The invoice number is P plus the next _no. Every ticket carries that number before the
        // invoice row is added with the summed amount.
        var number = $"P{++_no}";
        var tickets = amounts.Select(amount => Ticket(client, amount, number)).ToArray();
        var id = Yard(ctx => ctx.Invoices.Add(new Invoices { InvoiceNumber = number, RefNo = _no, ClientId = client, InvoiceAmount = amounts.Sum(), Status = "Unpaid",
            InvoiceDate = Day, RecordCreated = Day, RecordEdited = Day, RecordDeleted = false }).Entity).Id;
        return (id, tickets);
    }

    /// <summary>
    /// Wraps a single request in an array and has Json check the status: 201 by default, or OK
    /// where the item is expected to fail. Returns the first result.
    /// </summary>
    private static async Task<JToken> Pay(HttpClient client, string url, object request, HttpStatusCode status = Created)
        => (await Json(await client.PostAsJsonAsync(url, new[] { request }), status))["results"]![0]!;

    /// <summary>The invoice's status and its tickets' paid statuses, e.g. "PaidPartial PaidOut,PARTIALLY_PAID".</summary>
    private static string Statuses(int invoice, int[] tickets) => Yard(ctx =>
        $"{ctx.Invoices.Find(invoice)!.Status} {string.Join(",", tickets.Select(t => ctx.Orders.Find(t)!.PaidStatus))}");

    [Theory]
    [InlineData(V2)]
    [InlineData(V3)]
    public async Task Payments_on_an_invoice_make_it_part_paid_then_paid_and_are_listed_and_read(string url)
    {
        var admin = await _app.LoginAsync();
        var (invoice, tickets) = InvoiceOf(Client(), 100m, 50m);

        // 120 against tickets of 100 and 50 goes ticket by ticket: 100 settles the first, and the
        // other 20 goes to the second.
        var first = await Pay(admin, url, new { PaymentType = Cash, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 120m });
        Assert.True((bool)first["isSuccessful"]!, first.ToString());
        Assert.Equal(new[] { 100m, 20m }, first["payment"]!["paymentDetails"]!.Select(d => (decimal)d["amount"]!));
        Assert.Equal("PaidPartial PaidOut,PARTIALLY_PAID", Statuses(invoice, tickets));

        // 30 tops the second ticket up to 20 + 30 = 50, so the invoice becomes PaidFull.
        var second = (int)(await Pay(admin, url, new { PaymentType = Cash, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 30m }))["payment"]!["id"]!;
        Assert.Equal("PaidFull PaidOut,PaidOut", Statuses(invoice, tickets));

        // Listed by invoice or order with the part that went to it; read with its details, orders and invoice.
        var list = await Json(await admin.GetAsync($"{url}?invoiceId={invoice}"), OK);
        Assert.Equal(new[] { 120m, 30m }, list["results"]!.Select(p => (decimal)p["netAmount"]!));
        // Listed by order, the net amount is the part that reached that ticket: 20 of the first
        // payment and all 30 of the second.
        list = await Json(await admin.GetAsync($"{url}?orderId={tickets[1]}&paymentType=Cash"), OK);
        Assert.Equal(new[] { 20m, 30m }, list["results"]!.Select(p => (decimal)p["netAmount"]!));
        var one = await Json(await admin.GetAsync($"{url}/{second}"), OK);
        Assert.Equal((30m, tickets[1], invoice), ((decimal)one["value"]!, (int)one["paymentDetails"]![0]!["order"]!["id"]!, (int)one["paymentDetails"]![0]!["invoice"]!["id"]!));
        // Payment id 0 answers 404.
        await Json(await admin.GetAsync($"{url}/0"), NotFound);
    }

    [Fact]
    public async Task A_payment_over_the_invoice_amount_or_for_no_known_client_fails_alone()
    {
        var admin = await _app.LoginAsync();
        var (invoice, tickets) = InvoiceOf(Client(), 40m);
        var other = Client(100m);
        // Posted as one batch; with every item failing, the answer is 200 rather than 201.
        var results = (await Json(await admin.PostAsJsonAsync(V2, new object[]
        {
            new { PaymentType = Cash, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 41m },
            new { PaymentType = Cash, ApplyToEntity = Balance, EntityIds = new[] { 99999 }, Amount = 5m },
            // The balance of a client other than the invoice's.
            new { PaymentType = ClientBalance, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 40m, PaymentTypeEntityId = other },
        }), OK))["results"]!;
        Assert.All(results, r => Assert.False((bool)r["isSuccessful"]!));
        // The ticket's PaidStatus is still empty, so Statuses reads "Unpaid " with nothing after
        // the space. The other client's balance stays at 100.
        Assert.Equal(("Unpaid ", 100m), (Statuses(invoice, tickets), Yard(ctx => ctx.Clients.Find(other)!.Balance)));
    }

    [Fact]
    public async Task Payments_on_orders_and_a_client_balance_follow_the_order_total_and_the_balance()
    {
        var admin = await _app.LoginAsync();
        // A client made through the API without a balance starts at 0.
        int client = (int)(await Json(await admin.PostAsJsonAsync("/api/telretia/v2/1/Clients", new { Name = "Payer by API", CompanyId = 1 }), Created))["id"]!;
        int ticket = Ticket(client, 80m);

        // Applying the payment to Balance puts 50 on the client's balance.
        await Pay(admin, V3, new { PaymentType = Cash, ApplyToEntity = Balance, EntityIds = new[] { client }, Amount = 50m });
        Assert.Equal(50m, Yard(ctx => ctx.Clients.Find(client)!.Balance));

        // Paying 30 of the 80 ticket from the balance leaves 50 − 30 = 20, which the payment
        // reports as its balance.
        var part = await Pay(admin, V3, new { PaymentType = ClientBalance, ApplyToEntity = Order, EntityIds = new[] { ticket }, Amount = 30m, PaymentTypeEntityId = client });
        Assert.Equal((20m, "Balance Deduction"), ((decimal)part["payment"]!["balance"]!, (string)part["payment"]!["info"]!));
        Assert.Equal((OrderPaymentStatus.PARTIALLY_PAID, 10, 30m), Yard(ctx => ctx.Orders.Find(ticket) is { } o ? (o.PaidStatus, o.Status, o.AmountPaidClientBalance) : default));

        // 40 is more than the 20 left, so the item fails and the call answers 200 with the error
        // text.
        var tooMuch = await Pay(admin, V2, new { PaymentType = ClientBalance, ApplyToEntity = Order, EntityIds = new[] { ticket }, Amount = 40m, PaymentTypeEntityId = client }, OK);
        Assert.Contains("exceeds available client balance", tooMuch["error"]!["exceptionMessage"]!.ToString());
        // Cash 50 completes 30 + 50 = 80: the ticket is paid out, Status returns to 2, and the
        // balance stays at 20.
        await Pay(admin, V2, new { PaymentType = Cash, ApplyToEntity = Order, EntityIds = new[] { ticket }, Amount = 50m });
        Assert.Equal((OrderPaymentStatus.PaidOut, 2, 20m), Yard(ctx => (ctx.Orders.Find(ticket)!.PaidStatus, ctx.Orders.Find(ticket)!.Status, ctx.Clients.Find(client)!.Balance)));
    }

    /// <summary>
    /// Posts one refund request to the payment's Refund route and returns the results array; the
    /// expected status defaults to OK.
    /// </summary>
    private static async Task<JArray> Refund(HttpClient client, string url, int payment, object request, HttpStatusCode status = OK)
        => (JArray)(await Json(await client.PostAsJsonAsync($"{url}/{payment}/Refund", new[] { request }), status))["results"]!;

    [Theory]
    [InlineData(V2)]
    [InlineData(V3)]
    public async Task Refunding_an_invoice_payment_puts_the_invoice_and_tickets_back_and_lists_the_refund(string url)
    {
        var admin = await _app.LoginAsync();
        var (invoice, tickets) = InvoiceOf(Client(), 100m, 50m);
        var first = (int)(await Pay(admin, url, new { PaymentType = Cash, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 120m }))["payment"]!["id"]!;
        var second = (int)(await Pay(admin, url, new { PaymentType = Cash, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 30m }))["payment"]!["id"]!;

        // 121 is more than the 120 paid, so the refund is refused with 400.
        await Json(await admin.PostAsJsonAsync($"{url}/{first}/Refund", new[] { new { EntityType = Invoice, EntityId = invoice, Amount = 121m } }), BadRequest);
        // No Amount refunds the whole payment, and UpdateOrderPaidStatus lets the ticket statuses
        // follow.
        var refund = Assert.Single(await Refund(admin, url, first, new { EntityType = Invoice, EntityId = invoice, UpdateOrderPaidStatus = true }));
        Assert.Equal((-120m, first), ((decimal)refund["payment"]!["value"]!, (int)refund["payment"]!["refundForID"]!));
        // With the 120 gone, only the 30 remains, all on the second ticket. The first ticket is
        // UNPAID, the second holds 30 of 50, and the invoice is still part paid.
        Assert.Equal("PaidPartial UNPAID,PARTIALLY_PAID", Statuses(invoice, tickets));
        // A second full refund of the same payment finds nothing left and returns no results.
        Assert.Empty(await Refund(admin, url, first, new { EntityType = Invoice, EntityId = invoice }));

        var refunds = await Json(await admin.GetAsync($"{url}/{first}/Refunds?invoiceId={invoice}"), OK);
        Assert.Equal(-120m, (decimal)Assert.Single(refunds["results"]!)["netAmount"]!);
        // A PaymentId in the body that differs from the payment in the route is refused with 400.
        await Json(await admin.PostAsJsonAsync($"{url}/{first}/Refund", new[] { new { PaymentId = first + 1, EntityType = Invoice, EntityId = invoice } }), BadRequest);

        // A batch whose later refund fails keeps the earlier one and reports both.
        var batch = (JArray)(await Json(await admin.PostAsJsonAsync($"{url}/{second}/Refund", new[] { new { EntityType = Invoice, EntityId = invoice, Amount = 10m }, new { EntityType = Invoice, EntityId = invoice, Amount = 100m } }), OK))["results"]!;
        // 10 of the 30 can be refunded; 100 is more than the 20 left after that.
        Assert.Equal((true, false), ((bool)batch[0]!["isSuccessful"]!, (bool)batch[1]!["isSuccessful"]!));

        // Refunded in full, the invoice has no payment balance left and is deleted without refundAllPayments.
        await Refund(admin, url, second, new { EntityType = Invoice, EntityId = invoice });
        await Json(await admin.DeleteAsync($"/api/telretia/v3/1/Invoices/{invoice}"), NoContent);
    }

    [Fact]
    public async Task Refunds_of_an_order_part_and_of_a_whole_payment_return_client_balance()
    {
        var admin = await _app.LoginAsync();
        int client = Client(100m), ticket = Ticket(client, 80m);
        // Paying the 80 ticket from a balance of 100 leaves 20.
        var paid = (int)(await Pay(admin, V3, new { PaymentType = ClientBalance, ApplyToEntity = Order, EntityIds = new[] { ticket }, Amount = 80m, PaymentTypeEntityId = client }))["payment"]!["id"]!;
        Assert.Equal((OrderPaymentStatus.PaidOut, 20m), Yard(ctx => (ctx.Orders.Find(ticket)!.PaidStatus, ctx.Clients.Find(client)!.Balance)));

        // Paid statuses are left alone unless the request asks for them (UpdateOrderPaidStatus defaults to false).
        await Refund(admin, V3, paid, new { EntityType = Order, EntityId = ticket, Amount = 30m });
        // The 30 goes back to the balance: 20 + 30 = 50.
        Assert.Equal((OrderPaymentStatus.PaidOut, 50m), Yard(ctx => (ctx.Orders.Find(ticket)!.PaidStatus, ctx.Clients.Find(client)!.Balance)));

        // The rest of the payment, named by its own id.
        var rest = Assert.Single(await Refund(admin, V2, paid, new { EntityType = Balance, EntityId = paid, UpdateOrderPaidStatus = true }));
        // The 50 left of the 80 comes back as −50. The balance returns to 100, and with
        // UpdateOrderPaidStatus the ticket goes back to UNPAID.
        Assert.Equal(-50m, (decimal)rest["payment"]!["value"]!);
        Assert.Equal((OrderPaymentStatus.UNPAID, 100m), Yard(ctx => (ctx.Orders.Find(ticket)!.PaidStatus, ctx.Clients.Find(client)!.Balance)));
    }

    [Fact]
    public async Task Processing_fee_needs_no_session_and_card_payments_on_invoices_carry_it()
    {
        // A fee of 2.9 % plus 0.30 flat: on 10 that is 0.29 + 0.30 = 0.59, for a total of 10.59.
        var dept = Yard(ctx => ctx.Departments.Add(new Departments { RefNo = 60, Name = "Card fees", CompanyId = 1,
            CardProcessingFeeType = ProcessingFeeType.FlatPlusPercentage, CardProcessingFee = 2.9m, CardProcessingFlatFee = 0.3m }).Entity).Id;
        // A client with no session; the fee lookup still answers it.
        var anonymous = _app.CreateClient();
        var fee = await Json(await anonymous.GetAsync($"{V3}/TelretiaPay/ProcessingFee?chargeAmount=10&departmentId={dept}"), OK);
        Assert.Equal((10m, 0.59m, 10.59m), ((decimal)fee["netAmount"]!, (decimal)fee["processingFee"]!, (decimal)fee["totalAmount"]!));
        // Without departmentId the lookup is refused with 400, and an unknown department gives
        // 404.
        await Json(await anonymous.GetAsync($"{V2}/TelretiaPay/ProcessingFee?chargeAmount=10"), BadRequest);
        await Json(await anonymous.GetAsync($"{V2}/TelretiaPay/ProcessingFee?chargeAmount=10&departmentId=999"), NotFound);

        var admin = await _app.LoginAsync();
        var (invoice, tickets) = InvoiceOf(Client(), 10m);
        // A Visa payment without DepartmentId fails, answering 200 with the error text.
        var noDept = await Pay(admin, V2, new { PaymentType = Visa, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 10m }, OK);
        Assert.Contains("Unable to locate department", noDept["error"]!.ToString());
        // With the department, the payment's value includes the fee, 10 + 0.59 = 10.59, while the
        // net 10 settles the invoice in full.
        var card = (await Pay(admin, V2, new { PaymentType = Visa, ApplyToEntity = Invoice, EntityIds = new[] { invoice }, Amount = 10m, DepartmentId = dept }))["payment"]!;
        Assert.Equal((10.59m, 0.59m, 10m), ((decimal)card["value"]!, (decimal)card["processingFee"]!, (decimal)card["netAmount"]!));
        Assert.Equal("PaidFull PaidOut", Statuses(invoice, tickets));
    }

    [Fact]
    public async Task Demo_mode_is_for_employees_only()
    {
        // Id of the location made below; its connection string points at the fixture's own yard
        // database.
        int yard;
        using (var ctx = ContextBuilder.CreateIW8Context())
        {
            // A yard of another company on the same yard database, so its user is no employee.
            var location = new IW8Locations { Company = new IW8Companies { Name = "Payers Ltd" }, Name = "Payers yard", RefNo = 9, ConnString = $"Data Source={_app.YardDatabase}" };
            const string role = "{\"PermissionName\":\"Admin\",\"DefaultPermission\":15}";
            var user = new IW8Users { Email = "cashier@payers.test", Password = "pw", IW8Permissions = role };
            // Location, company and user go in with one save; the second save adds the user's link
            // once both ids exist.
            ctx.AddRange(location, user);
            ctx.SaveChanges();
            ctx.IW8UserLocations.Add(new IW8UserLocations { UserId = user.Id, LocationId = location.Id, AccountPermissions = role });
            ctx.SaveChanges();
            yard = location.Id;
        }
        var cashier = _app.CreateClient();
        var session = await cashier.PostAsJsonAsync("/api/telretia/v2/Session", new { Username = "cashier@payers.test", Password = "pw" });
        cashier.DefaultRequestHeaders.Add("Authorization", $"Bearer {(await PelraRioApp.ReadAsync(session))["sessionKey"]}");
        int client = Client(), ticket = Ticket(client, 10m);
        var request = new[] { new { PaymentType = Cash, ApplyToEntity = Order, EntityIds = new[] { ticket }, Amount = 4m } };

        // With demoMode set, both versions refuse this cashier with 401.
        foreach (var version in new[] { "v2", "v3" })
            await Json(await cashier.PostAsJsonAsync($"/api/telretia/{version}/{yard}/payments?demoMode=true", request), Unauthorized);
        // The same request without demoMode succeeds.
        await Json(await cashier.PostAsJsonAsync($"/api/telretia/v3/{yard}/payments", request), Created);
        var admin = await _app.LoginAsync();
        await Json(await admin.PostAsJsonAsync($"{V2}?demoMode=true", request), Created);
        // 4 from the cashier's normal payment plus 4 from the admin's demo payment make 8; the two
        // refused attempts add nothing.
        Assert.Equal(8m, Yard(ctx => ctx.PaymentDetails.Where(pd => pd.OrderID == ticket).Sum(pd => pd.Amount)));
    }
}
