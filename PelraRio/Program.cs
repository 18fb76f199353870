/*
 * Builds the web host from default configuration, with the current working directory as content
 * root, then runs it until shutdown.
 */
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
namespace PelraRio;

public class Program
{
    public static void Main(string[] args)
    {
        // Startup configures the app, and UseUrls binds port 5858 on all IPv4 interfaces.
        var host = Host.CreateDefaultBuilder(args)
        .UseContentRoot(Directory.GetCurrentDirectory())
        .ConfigureWebHostDefaults(opt =>
        {
            // for web deployment
            opt.UseKestrel()
                .UseIIS()
                .UseStartup<Startup>()
                .UseUrls("http://0.0.0.0:5858");
        })
        .Build();

        host.Run();
    }
}
