// Stand-in for SendGrid's mail-send API, which can't be reached here: it takes the call the SendGrid
// client makes (POST /v3/mail/send with a Bearer key), answers 202 Accepted as SendGrid does, and
// writes each message's JSON to a folder instead of sending it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace SendGridStandIn;

public static class Program
{
    /// <summary>Usage: SendGridStandIn [folder for the mails, mails if left out] [url, http://127.0.0.1:5859 if left out]</summary>
    public static void Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : "mails";
        var app = Create(folder, args.Length > 1 ? args[1] : "http://127.0.0.1:5859");
        Console.WriteLine($"Mails are written to {Path.GetFullPath(folder)}");
        app.Run();
    }

    /// <summary>The service, not yet started, writing each message as a .json file to folder.</summary>
    public static WebApplication Create(string folder, string url)
    {
        Directory.CreateDirectory(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var count = 0;
        app.MapPost("/v3/mail/send", async (HttpRequest request) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer "))
                return Results.Unauthorized();
            using var reader = new StreamReader(request.Body);
            var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref count):D4}.json");
            await File.WriteAllTextAsync(file, await reader.ReadToEndAsync());
            return Results.Accepted();
        });
        return app;
    }
}
