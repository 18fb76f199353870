using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using System.Net;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

// DBAccess keeps the settings connection string in a static field: one program at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraRio.Tests;

/// <summary>
/// The real program in memory, on fresh stand-in database files: the settings database that the
/// program makes at its first start, and a yard database from stubs/YardDatabase.
/// </summary>
public class PelraRioApp : WebApplicationFactory<Program>
{
    public const string Admin = "admin@pelrario.local";

    public readonly string Folder = Directory.CreateTempSubdirectory("pelrario-").FullName;

    public string YardDatabase => Path.Combine(Folder, "yard.db");

    /// <summary>Starts the program at once, so that its databases exist before a test reaches them.</summary>
    public PelraRioApp() => _ = Services;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        global::YardDatabase.Program.Create(YardDatabase);
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:iW8SettingsSecurity"] = $"Data Source={Path.Combine(Folder, "settings.db")}",
            ["SqlServerStandIn"] = "true",
        }));
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        // The setup script points yard 1 at yard.db beside the program; here it lives in the temp folder.
        using var ctx = ContextBuilder.CreateIW8Context();
        ctx.IW8Locations.Single(location => location.Id == 1).ConnString = $"Data Source={YardDatabase}";
        ctx.SaveChanges();
        return host;
    }

    public async Task<HttpClient> LoginAsync(string user = Admin, string password = "admin")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/login", new { Username = user, Password = password });
        response.EnsureSuccessStatusCode();
        var key = JArray.Parse(await response.Content.ReadAsStringAsync())[0]["sessionKey"]!.ToString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return client;
    }

    public static async Task<JToken> ReadAsync(HttpResponseMessage response)
        => JToken.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>Asserts the status (the body tells why when it differs) and returns the JSON body, null when empty.</summary>
    public static async Task<JToken> Json(HttpResponseMessage response, HttpStatusCode status)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{response.StatusCode}: {body}");
        return body.Length == 0 ? JValue.CreateNull() : JToken.Parse(body);
    }

    /// <summary>Works on yard 1's database and saves what the work changed.</summary>
    public static T Yard<T>(Func<WeighingSystemContext, T> work)
    {
        using var ctx = ContextBuilder.CreateW8Context(1);
        var result = work(ctx);
        ctx.SaveChanges();
        return result;
    }

    /// <summary>Sets an app setting of department 1 in yard 1's database, adding it when missing.</summary>
    public static void Setting(string name, string value) => Yard(ctx =>
    {
        var row = ctx.AppSettings.FirstOrDefault(s => s.Name == name && s.DepartmentId == 1)
                  ?? ctx.AppSettings.Add(new AppSettings { Name = name, DepartmentId = 1, RecordCreated = DateTime.UtcNow, RecordEdited = DateTime.UtcNow }).Entity;
        return row.Value = value;
    });
}
