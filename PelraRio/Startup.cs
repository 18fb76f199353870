/*
 * Sets up the web host: ConfigureServices copies the connection string, a database provider flag
 * and SendGrid settings from configuration into static fields, then registers controllers with
 * Newtonsoft JSON, an XML output formatter and a plain-text input formatter, an open CORS policy,
 * a memory cache, the scoped database context and bundle, and Swagger. Configure then builds the
 * request pipeline and, once it is built, applies pending EF Core migrations and seeds a fresh
 * database from a SQL file. The static connection string must be set before any context is
 * resolved, because the context options read it.
 */
using PelraRio.Security;
using Microsoft.AspNetCore.StaticFiles;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PelraRio.ErrorHandling;
using PelraRio.Classes.Extensions;
using PelraRio.ErrorHandling.Extensions;
using PelraRio.SQL;
using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Classes.Formatters;

namespace PelraRio;

public class Startup
{
    private readonly IWebHostEnvironment hostingEnvironment;

    public Startup(IConfiguration configuration, IWebHostEnvironment hosting)
    {
        Configuration = configuration;
        hostingEnvironment = hosting;
    }

    public IConfiguration Configuration { get; }


    public void ConfigureServices(IServiceCollection services)
    {
        //* startup variable
        DBAccess.IW8ConnectionString = Configuration.GetConnectionString("iW8SettingsSecurity");
        // GetValue<bool> yields false when the key is absent, so the flag is off unless
        // configured.
        DatabaseProvider.UseStandIn = Configuration.GetValue<bool>("SqlServerStandIn");
        Common.Helpers.EmailHelper.SendGridApiKey = Configuration["SendGrid:ApiKey"];
        Common.Helpers.EmailHelper.SendGridHost = Configuration["SendGrid:Host"];

        services.AddControllers().AddNewtonsoftJson(opt =>
        {
            // Null properties are written out explicitly rather than omitted from responses.
            opt.SerializerSettings.NullValueHandling = NullValueHandling.Include;
            opt.SerializerSettings.Formatting = Formatting.Indented;
        });

        services.Configure<ApiBehaviorOptions>(opt =>
        {
            // Invalid models reach the actions instead of getting an automatic 400, so each action
            // must check ModelState itself.
            opt.SuppressModelStateInvalidFilter = true;
        });


        services
            .AddMvc()
            .AddMvcOptions(o => { o.OutputFormatters.Add(new Microsoft.AspNetCore.Mvc.Formatters.XmlDataContractSerializerOutputFormatter()); })
            .AddMvcOptions(o => { o.InputFormatters.Add(new PlainTextInputFormatter()); });

        services.AddMemoryCache();

        services.AddCors(options =>
        {
            // Any origin, method and header is allowed for endpoints that use this policy name.
            options.AddPolicy("CorsPolicy",
                builder => builder.AllowAnyOrigin()
                .AllowAnyMethod()
                .AllowAnyHeader());
        });

        // The options lambda runs each time a context is created, reading the static connection
        // string set at the top of ConfigureServices.
        services.AddDbContext<iW8SettingsSecurityContext>(options =>
                options.UseDatabase(DBAccess.IW8ConnectionString), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        services.AddScoped<iW8Bundle>();

        services.ConfigureSwaggerDocs();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // Registered first so it wraps every middleware added after it.
        app.UseScaleitErrorHandler();

        app.UseSwagger();

        app.ConfigureSwaggerGroups();

        app.UseCors("CorsPolicy");

        app.UseStaticFiles();

        app.UseRouting();

        app.UseEndpoints(endpoints => { endpoints.MapControllers(); });

        // Migrations run once at startup, before the host serves requests, in a scope that is
        // disposed afterwards.
        using var serviceC = app.ApplicationServices.GetService<IServiceScopeFactory>().CreateScope();
        // Throws if the context is not registered, which stops startup before migrations.
        var ctx = serviceC.ServiceProvider.GetRequiredService<iW8SettingsSecurityContext>();

        // Captured before Migrate, which empties the pending list.
        var migrations = new List<string>(ctx.Database.GetPendingMigrations());

        // With nothing pending, both migration and seeding are skipped, even if earlier seeding
        // never ran.
        if (migrations.Count > 0)
        {
            var seedingRequired = false;

            ctx.Database.Migrate();

            // Seeding follows only when a migration whose name contains "Initial" was pending,
            // meaning a fresh database.
            if (migrations.Any(itm => itm.Contains("Initial")))
                seedingRequired = true;

            // The SQL file path is relative, so it resolves against the process's working
            // directory.
            if (seedingRequired)
                if (!DBAccess.ExecuteSQLFromFile(@"SQLFiles/Briretro_FirstTimeSetup.sql", ctx.Database.GetDbConnection()))
                {
                    // Dropping the half-seeded database lets the next start migrate and seed again
                    // from scratch; the throw then stops startup.
                    ctx.Database.EnsureDeleted();

                    throw new Exception();
                }
        }
    }
}
