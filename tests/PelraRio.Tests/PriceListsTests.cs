/*
 * Integration tests that drive the price list endpoints over HTTP against the in-memory program of
 * PelraRioApp, one instance of which xUnit shares across this class as a class fixture. Each test
 * first calls StartAsync, which logs in and inserts a fresh product, client and project sharing
 * one new RefNo into yard 1's database. The small helpers wrap each call: Read asserts the status
 * and parses the body, Code keeps only the status, and Total reads the count of a paged response.
 * Tests check results in the responses and, where links are stored, directly in the yard database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using static System.Net.HttpStatusCode;

namespace PelraRio.Tests;

/// <summary>Price lists and their details (v2 and v1), and the price lists of clients, projects and departments.</summary>
public class PriceListsTests : IClassFixture<PelraRioApp>
{
    private const string V2 = "/api/telretia/v2/1/PriceLists";
    private const string V1 = "/api/telretia/v1/pricelist/1";
    private readonly PelraRioApp _app;
    /// <summary>
    /// Set only by StartAsync, so every test must call it before any helper that uses the client;
    /// xUnit builds a new class instance per test, so each test logs in with its own client.
    /// </summary>
    private HttpClient _c = null!;
    /// <summary>
    /// Static so the counter outlives the per-test instances; the first StartAsync gets 101 and the
    /// next 102, giving every test names and RefNos of its own.
    /// </summary>
    private static int _refNo = 100;

    public PriceListsTests(PelraRioApp app) => _app = app;

    /// <summary>
    /// Takes an object so that a JToken id read from a response can be passed straight in;
    /// interpolation formats it with ToString.
    /// </summary>
    private static string Details(object listId) => $"/api/scaleit/v2/1/Pricelists/{listId}/Details";

    /// <summary>Logs in; a new product, client and project of company 1 with one new RefNo.</summary>
    private async Task<(int refNo, int product, int client, int project)> StartAsync()
    {
        _c = await _app.LoginAsync();
        using var ctx = ContextBuilder.CreateW8Context(1);
        var now = DateTime.UtcNow;
        var refNo = ++_refNo;
        var product = new Products { RefNo = refNo, Name = $"Product {refNo}", CompanyId = 1, UnitId = 1, ProductGroupId = 1, RecordCreated = now, RecordEdited = now };
        // Reuses the first client group of the yard when there is one, and otherwise creates one
        // along with the client.
        var client = new Clients { RefNo = refNo, Name = $"Client {refNo}", CompanyId = 1, RecordCreated = now, RecordEdited = now, RecordDeleted = false,
            ClientGroup = ctx.ClientGroups.FirstOrDefault() ?? new ClientGroups { Name = "Group", CompanyId = 1, RecordCreated = now, RecordEdited = now } };
        var project = new Projects { RefNo = refNo, Name = $"Project {refNo}", Client = client, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        // The client is not added by itself: it is reached through the project's Client
        // navigation, so EF Core inserts it along with the project.
        ctx.AddRange(product, project);
        ctx.SaveChanges();
        // The ids are read only after SaveChanges, which fills in the generated keys.
        return (refNo, product.Id, client.Id, project.Id);
    }

    /// <summary>
    /// Unlike PelraRioApp.Json, a failed status check here shows only the two codes, not the body.
    /// </summary>
    private static async Task<JToken> Read(Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        var response = await call;
        Assert.Equal(status, response.StatusCode);
        return await PelraRioApp.ReadAsync(response);
    }

    private Task<JToken> Get(string url) => Read(_c.GetAsync(url), OK);
    private static async Task<HttpStatusCode> Code(Task<HttpResponseMessage> call) => (await call).StatusCode;
    /// <summary>
    /// Paged responses carry their count under metaData.totalResults, separately from the results
    /// array.
    /// </summary>
    private static int Total(JToken page) => (int)page["metaData"]!["totalResults"]!;
    private Task<JToken> PostList(object body) => Read(_c.PostAsJsonAsync(V2, body), Created);

    /// <summary>
    /// Builds a one-operation JSON Patch document; Patch("/Remarks", "C") gives
    /// [{"op":"replace","path":"/Remarks","value":"C"}] sent as application/json-patch+json.
    /// </summary>
    private static StringContent Patch(string path, object value)
        => new(new JArray(new JObject { ["op"] = "replace", ["path"] = path, ["value"] = JToken.FromObject(value) }).ToString(), Encoding.UTF8, "application/json-patch+json");

    [Fact]
    public async Task V2_lists_are_created_listed_fetched_replaced_patched_and_deleted()
    {
        var rows = await StartAsync();
        // The first detail names its product by RefNo, which the service resolves to the product's
        // id (checked below); the second targets a product group and a department.
        var a = await PostList(new { Name = $"Stone x{rows.refNo}", CompanyId = 1, Details = new object[] { new { ProductRefNo = rows.refNo, Value = 12.5 }, new { ProductGroupId = 1, DepartmentId = 1, Value = 3 } } });
        var b = await PostList(new { Name = $"Sand x{rows.refNo}", CompanyId = 1 });
        Assert.Equal(rows.product, (int)a["details"]![0]!["productId"]!);
        // b sends no RefNo, so it gets the next number, one above a's.
        Assert.Equal((int)a["refNo"]! + 1, (int)b["refNo"]!);
        // Both names end in "x{refNo}", so the search finds exactly these two lists.
        Assert.Equal(2, Total(await Get($"{V2}?search=x{rows.refNo}")));
        Assert.Equal($"Product {rows.refNo}", (await Get($"{V2}/{a["id"]}"))["details"]![0]!["product"]!["name"]!.ToString());

        // The PUT sends no RefNo, yet the check below shows the list keeps the one it already had.
        var put = await Read(_c.PutAsJsonAsync($"{V2}/{b["id"]}", new { Name = $"Sand x{rows.refNo} B", CompanyId = 1, Details = new[] { new { ProductId = rows.product, Value = 9 } } }), OK);
        Assert.Equal(($"Sand x{rows.refNo} B", (int)b["refNo"]!, 9m), (put["name"]!.ToString(), (int)put["refNo"]!, (decimal)put["details"]![0]!["value"]!));
        Assert.Equal("C", (await Read(_c.PatchAsync($"{V2}/{b["id"]}", Patch("/Remarks", "C")), OK))["remarks"]!.ToString());
        Assert.Equal(BadRequest, await Code(_c.PatchAsync($"{V2}/{b["id"]}", Patch("/Nothing", 1))));

        Assert.Equal(OK, await Code(_c.DeleteAsync($"{V2}/{b["id"]}")));
        Assert.Equal(1, Total(await Get($"{V2}?search=x{rows.refNo}")));
        // 9999 is taken to be an id that no list in the yard has.
        Assert.Equal(NotFound, await Code(_c.GetAsync($"{V2}/9999")));
    }

    [Fact]
    public async Task Manager_ref_numbers_are_generated_from_live_lists_and_unique_per_company()
    {
        var rows = await StartAsync();
        // Far above any generated RefNo, so it becomes the highest; with refNo 102 it is 5102.
        var refNo = 5000 + rows.refNo;
        var high = await PostList(new { Name = "High", CompanyId = 1, RefNo = refNo });
        Assert.Equal(refNo, (int)high["refNo"]!);
        // A RefNo of a live list of the company is refused; once that list is deleted it is free, and generation skips it.
        Assert.Equal(InternalServerError, await Code(_c.PostAsJsonAsync(V2, new { Name = "Same", CompanyId = 1, RefNo = refNo })));
        await _c.DeleteAsync($"{V2}/{high["id"]}");
        // With High deleted, the maximum is taken over the remaining live lists, which a large
        // pageSize brings into one page.
        var max = (await Get($"{V2}?pageSize=1000"))["results"]!.Max(list => (int)list["refNo"]!);
        Assert.Equal(max + 1, (int)(await PostList(new { Name = "Next", CompanyId = 1 }))["refNo"]!);
        Assert.Equal(refNo, (int)(await PostList(new { Name = "Reuse", CompanyId = 1, RefNo = refNo }))["refNo"]!);

        // Refused: a product RefNo the company lacks (while copying the request), a missing name or company (on saving).
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(V2, new { Name = "Bad", CompanyId = 1, Details = new[] { new { ProductRefNo = 99999 } } })));
        Assert.Equal(InternalServerError, await Code(_c.PostAsJsonAsync(V2, new { CompanyId = 1 })));
        // 77 is taken to be a company the yard lacks.
        Assert.Equal(InternalServerError, await Code(_c.PostAsJsonAsync(V2, new { Name = "No company", CompanyId = 77 })));

        // A replace keeps omitted details, adds new ones and refuses a detail of another list.
        var other = await PostList(new { Name = "Other", CompanyId = 1, Details = new[] { new { ProductGroupRefNo = 1, Value = 1 } } });
        var list = await PostList(new { Name = "Mine", CompanyId = 1, Details = new[] { new { ProductId = rows.product, Value = 2 } } });
        var put = await Read(_c.PutAsJsonAsync($"{V2}/{list["id"]}", new { Name = "Mine", CompanyId = 1, Details = new[] { new { ProductGroupId = 1, Value = 4 } } }), OK);
        // Sorted before comparing, since the order of details in the response is not relied on;
        // the list held 2 and the PUT sent only 4.
        Assert.Equal(new[] { 2m, 4m }, put["details"]!.Select(detail => (decimal)detail["value"]!).OrderBy(v => v));
        var foreign = new { Name = "Mine", CompanyId = 1, Details = new[] { new { Id = (int)other["details"]![0]!["id"]!, Value = 5 } } };
        Assert.Equal(BadRequest, await Code(_c.PutAsJsonAsync($"{V2}/{list["id"]}", foreign)));
    }

    [Fact]
    public async Task Details_are_listed_added_fetched_replaced_patched_and_deleted()
    {
        var rows = await StartAsync();
        // The new list holds one product group detail, so its details route starts with one row.
        var url = Details((await PostList(new { Name = "Details", CompanyId = 1, Details = new[] { new { ProductGroupId = 1, Value = 3 } } }))["id"]!);
        // Posting a detail returns the whole list rather than the detail alone.
        var added = await Read(_c.PostAsJsonAsync(url, new { ProductRefNo = rows.refNo, Value = 7, Remarks = "new" }), Created);
        // The only detail with a product is the one just added, which picks out its id.
        var id = (int)added["details"]!.Single(detail => detail["productId"]!.Type != JTokenType.Null)["id"]!;
        // PUT and PATCH on a detail also return the whole list, so this finds the edited detail in
        // it by id.
        decimal ValueOf(JToken list) => (decimal)list["details"]!.Single(detail => (int)detail["id"]! == id)["value"]!;

        // The group detail plus the added one.
        Assert.Equal(2, Total(await Get(url)));
        Assert.Equal(id, (int)(await Get($"{url}?productRefNo={rows.refNo}"))["results"]!.Single()["id"]!);
        Assert.Equal("new", (await Get($"{url}/{id}"))["remarks"]!.ToString());
        Assert.Equal(8m, ValueOf(await Read(_c.PutAsJsonAsync($"{url}/{id}", new { ProductId = rows.product, Value = 8 }), OK)));
        Assert.Equal(11m, ValueOf(await Read(_c.PatchAsync($"{url}/{id}", Patch("/Value", 11)), OK)));

        Assert.Equal(OK, await Code(_c.DeleteAsync($"{url}/{id}")));
        Assert.Equal(1, Total(await Get(url)));
        // The deleted detail is still stored and returned when showDeleted is set, so delete only
        // marks it.
        Assert.Equal(2, Total(await Get($"{url}?showDeleted=true")));

        // A detail is found only under its own list; an unknown list is not found.
        var other = Details((await PostList(new { Name = "Other", CompanyId = 1 }))["id"]!);
        Assert.Equal(NotFound, await Code(_c.GetAsync($"{other}/{id}")));
        // The PUT is refused with NotFound under the wrong list, whatever its body.
        Assert.Equal(NotFound, await Code(_c.PutAsJsonAsync($"{other}/{id}", new { Value = 1 })));
        Assert.Equal(NotFound, await Code(_c.GetAsync(Details(9999))));
    }

    [Fact]
    public async Task V1_next_ref_no_create_replace_link_unlink_and_delete()
    {
        var rows = await StartAsync();
        // The next RefNo is the highest one plus 1, so the yard needs a list first.
        await PostList(new { Name = "V1 base", CompanyId = 1 });
        // This endpoint answers with a bare number, not an object.
        var next = (int)await Get($"{V1}/nextrefno");
        var now = DateTime.UtcNow;
        // The v1 body gives no RefNo or CompanyId; the response shows the service filled in the
        // next RefNo and company 1.
        var created = await Read(_c.PostAsJsonAsync(V1, new { Name = "V1", RecordCreated = now, RecordEdited = now, RecordDeleted = false }), Created);
        var id = (int)created["id"]!;
        Assert.Equal((next, 1), ((int)created["refNo"]!, (int)created["companyId"]!));
        (int?, int?) Links()
        {
            // A new context reads the stored links, so the check sees what the endpoints saved and
            // not tracked entities.
            using var ctx = ContextBuilder.CreateW8Context(1);
            return (ctx.Clients.Find(rows.client)!.PriceListId, ctx.Projects.Single(p => p.Id == rows.project).PriceListId);
        }

        // PUT {id} adds details (department 1) and links the list to a client and a project.
        var detail = new { ProductId = rows.product, Value = 4, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        // The same detail is sent twice and both copies are stored, as the 4, 4 below shows.
        Assert.Equal(Created, await Code(_c.PutAsJsonAsync($"{V1}/{id}?clientid={rows.client}&projectid={rows.project}", new[] { detail, detail })));
        Assert.Equal((id, id), Links());
        // The v1 GET answers with an array of lists; the filters leave only this one.
        var details = (await Get($"{V1}?departmentId=1&pricelistid={id}")).Single()["priceListDetails"]!;
        Assert.Equal(new[] { 4m, 4m }, details.Select(d => (decimal)d["value"]!));

        // PUT renames, edits the details it names, adds those without an Id and marks the others deleted.
        var put = (await Read(_c.PutAsJsonAsync(V1, new { Id = id, Name = "V1 renamed",
            PriceListDetails = new object[] { new { Id = (int)details[0]!["id"]!, Value = 5 }, new { ProductId = rows.product, Value = 6 } } }), Created))["data"]![0]!;
        Assert.Equal("V1 renamed", put["name"]!.ToString());
        var stored = put["priceListDetails"]!;
        // Details come back as edited (5, live), omitted (4, marked deleted) and added (6, live);
        // a null recordDeleted counts as live.
        Assert.Equal(new[] { (5m, false), (4m, true), (6m, false) }, stored.Select(d => ((decimal)d["value"]!, (bool?)d["recordDeleted"] == true)));

        // This GET clears both links, as the null pair below shows.
        Assert.Equal(OK, await Code(_c.GetAsync($"{V1}/link/{id}?clientid={rows.client}&projectid={rows.project}")));
        Assert.Equal((null, null), Links());
        // Without clientid or projectid the same call answers NotFound.
        Assert.Equal(NotFound, await Code(_c.GetAsync($"{V1}/link/{id}")));

        // The detailid query deletes one detail; the second call, without it, deletes the whole
        // list.
        Assert.True((bool)(await Read(_c.DeleteAsync($"{V1}/{id}?detailid={stored[0]!["id"]}"), OK))["recordDeleted"]!);
        Assert.True((bool)(await Read(_c.DeleteAsync($"{V1}/{id}"), OK))["recordDeleted"]!);
        // A deleted list no longer appears in the v1 GET, which returns an empty array.
        Assert.Empty(await Get($"{V1}?pricelistid={id}"));
        Assert.Equal(NotFound, await Code(_c.PutAsJsonAsync(V1, new { Id = 9999 })));
    }

    [Theory]
    [InlineData("Clients")]
    [InlineData("Projects")]
    public async Task Client_and_project_price_lists_per_department(string owner)
    {
        var rows = await StartAsync();
        var first = (int)(await PostList(new { Name = "First", CompanyId = 1 }))["id"]!;
        var second = (int)(await PostList(new { Name = "Second", CompanyId = 1, Details = new[] { new { ProductId = rows.product, Value = 7 } } }))["id"]!;
        // ownerKey is the key that must carry the route's id; otherKey is expected to come back
        // null.
        var (ownerId, ownerKey, otherKey) = owner == "Clients" ? (rows.client, "clientId", "projectId") : (rows.project, "projectId", "clientId");
        var url = $"/api/telretia/v1/{owner}/1/{ownerId}/PriceLists";
        // Department 1 uses advanced price lists (setting "1"); Price() is the amount of a v1 ticket of the owner with 10000 kg of the product.
        PelraRioApp.Setting("UseAdvancedPriceLists", "1");
        // With S1Weight 0 and S2Weight 10000 the net weight is 10000 kg, so a price of 7 a tonne
        // gives 70.
        async Task<decimal> Price() => (decimal)(await Read(_c.PostAsJsonAsync("/api/telretia/v1/tickets/1", new Dictionary<string, object> { ["DepartmentId"] = 1, [ownerKey] = ownerId,
            ["OrderLines"] = new[] { new { ProductId = rows.product, S1Weight = 0, S2Weight = 10000, CalcFormula = 0, ManualUp = false } } }), Created))["ticketDetails"]![0]!["netPrice"]!;

        // The client or project comes from the route, whatever the body says.
        var added = await Read(_c.PostAsJsonAsync($"{url}/1", new { PriceListId = first, ClientId = 5, ProjectId = 5 }), Created);
        Assert.Equal((ownerId, JTokenType.Null), ((int)added[ownerKey]!, added[otherKey]!.Type));
        // Department 1 already has a list for this owner, so a second POST is refused; the PUT
        // below replaces it instead.
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync($"{url}/1", new { PriceListId = second })));
        Assert.Equal(second, (int)(await Read(_c.PutAsJsonAsync($"{url}/1", new { PriceListId = second }), Created))["priceListId"]!);
        Assert.Equal(70m, await Price()); // the linked list's 7 a tonne
        // 9999 is taken to be an id that no price list in the yard has.
        Assert.Equal(BadRequest, await Code(_c.PutAsJsonAsync($"{url}/1", new { PriceListId = 9999 })));
        var listed = (await Get(url)).Single();
        // Weighbridge is the name of department 1 in the yard database.
        Assert.Equal(("Second", "Weighbridge"), (listed["priceList"]!["name"]!.ToString(), listed["department"]!["name"]!.ToString()));

        Assert.Equal(NoContent, await Code(_c.DeleteAsync($"{url}/1")));
        Assert.Empty(await Get(url));
        Assert.Equal(0m, await Price()); // the product's own price
        Assert.Equal(NotFound, await Code(_c.DeleteAsync($"{url}/1")));
        // Department 99 is taken not to exist, so a POST there is NotFound.
        Assert.Equal(NotFound, await Code(_c.PostAsJsonAsync($"{url}/99", new { PriceListId = first })));
    }

    [Fact]
    public async Task Department_price_lists_by_ids_and_ref_numbers()
    {
        var rows = await StartAsync();
        var first = await PostList(new { Name = "Dept first", CompanyId = 1 });
        var second = (int)(await PostList(new { Name = "Dept second", CompanyId = 1 }))["id"]!;
        const string url = "/api/scaleit/v1/departments/1/1/PriceLists";

        // useDeptRefNo lets the body name the client and list by RefNo; the response shows both
        // resolved to ids and department 1 taken from the route.
        var byClient = await Read(_c.PostAsJsonAsync($"{url}?useDeptRefNo=true", new { ClientRefNo = rows.refNo, PriceListRefNo = (int)first["refNo"]! }), Created);
        Assert.Equal((rows.client, (int)first["id"]!, 1), ((int)byClient["clientId"]!, (int)byClient["priceListId"]!, (int)byClient["departmentId"]!));
        Assert.Equal(Created, await Code(_c.PostAsJsonAsync(url, new { ProjectRefNo = rows.refNo, PriceListId = second })));
        // Refused: a repeat, neither client nor project, no price list.
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(url, new { ClientId = rows.client, PriceListId = second })));
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(url, new { PriceListId = second })));
        Assert.Equal(BadRequest, await Code(_c.PostAsJsonAsync(url, new { ClientId = rows.client })));
        // Only the department segment changes, from 1 to 999, a department taken not to exist.
        Assert.Equal(NotFound, await Code(_c.PostAsJsonAsync(url.Replace("/1/PriceLists", "/999/PriceLists"), new { ClientRefNo = rows.refNo, PriceListId = second })));

        Assert.Equal($"Client {rows.refNo}", (await Get($"{url}?clientRefNo={rows.refNo}")).Single()["client"]!["name"]!.ToString());
        // With page parameters the answer is paged under results; without them it is a plain
        // array, as the line above reads it.
        Assert.Equal(second, (int)(await Get($"{url}?projectId={rows.project}&page=1&pageSize=5"))["results"]!.Single()["priceListId"]!);

        // PUT returns the rows it changed as an array.
        Assert.Equal(second, (int)(await Read(_c.PutAsJsonAsync(url, new { ClientId = rows.client, PriceListId = second }), OK)).Single()["priceListId"]!);
        // DELETE by client RefNo returns the removed rows, here the one for this client.
        Assert.Equal(rows.client, (int)(await Read(_c.DeleteAsync($"{url}?clientRefNo={rows.refNo}"), OK)).Single()["clientId"]!);
        Assert.Empty(await Get($"{url}?clientId={rows.client}"));
        // Both the plain and the paged form agree that nothing is left for the client.
        Assert.Equal(0, Total(await Get($"{url}?clientId={rows.client}&page=1&pageSize=5")));
    }
}
