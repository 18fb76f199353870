/*
 * Sets up OpenAPI generation and the Swagger UI through two extension methods.
 * ConfigureSwaggerDocs runs on the service collection at startup. It registers four named
 * documents, one header token scheme required on every operation, and the running assembly's XML
 * doc comments. ConfigureSwaggerGroups runs on the request pipeline and lists the same four
 * documents in the UI. Each name passed to SwaggerDoc must appear unchanged in its endpoint path,
 * or that document's page will not load.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using System;
using System.Reflection;
using System.IO;

namespace PelraRio.Classes.Extensions
{
    public static class SwaggerExtensions
    {
        public static void ConfigureSwaggerDocs(this IServiceCollection services)
        {
            services.AddSwaggerGen(config =>
            {
                // The first argument is the document name, not a display label. Under
                // Swashbuckle's default rule, an action joins this document when its API explorer
                // group name equals this name. The same name also forms the JSON path used in
                // ConfigureSwaggerGroups.
                config.SwaggerDoc("Security", new OpenApiInfo
                {
                    Title = "IXDERO API",
                    Description = "Endpoints for managing user access and authentications",
                    TermsOfService = null,
                    Contact = new OpenApiContact
                    {
                        Name = "Vendor Technical Support",
                        Email = "support@vendor.example",
                        Url = new Uri("https://www.vendor.example")
                    },
                    Version = "1"
                });

                config.SwaggerDoc("General_V2", new OpenApiInfo
                {
                    Title = "IXDERO API",
                    Description = "General collection of stable CRUD endpoints",
                    TermsOfService = null,
                    Contact = new OpenApiContact
                    {
                        Name = "Vendor Technical Support",
                        Email = "support@vendor.example",
                        Url = new Uri("https://www.vendor.example")
                    },
                    Version = "v2"
                });

                config.SwaggerDoc("TelretiaMobile", new OpenApiInfo
                {
                    Title = "mW8 API",
                    Description = "Endpoints used for mW8",
                    TermsOfService = null,
                    Contact = new OpenApiContact
                    {
                        Name = "Vendor Technical Support",
                        Email = "support@vendor.example",
                        Url = new Uri("https://www.vendor.example")
                    },
                    Version = "v1"
                });

                config.SwaggerDoc("Beta_V3", new OpenApiInfo
                {
                    Title = "IXDERO API (Beta)",
                    Description = "Enpoints that are considered to be still in development. Response models and request requirements are subject to change",
                    TermsOfService = null,
                    Contact = new OpenApiContact
                    {
                        Name = "Vendor Technical Support",
                        Email = "support@vendor.example",
                        Url = new Uri("https://www.vendor.example")
                    },
                    Version = "v3"
                });


                // The scheme is declared as an ApiKey in the Authorization header rather than as
                // an HTTP bearer scheme, so the UI sends the typed text unchanged and the user
                // must type the Bearer prefix and space themselves.
                config.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = @"Authorization header using the Bearer scheme. 

 Enter 'Bearer' [space] and then your token in the text input below.

Example: 'Bearer 12345abcdef'

",
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "Bearer"
                });

                // Id must equal the name given to AddSecurityDefinition so that this requirement
                // resolves to that scheme. Adding it here makes the UI attach the header to every
                // endpoint in all four documents, with an empty scope list.
                config.AddSecurityRequirement(new OpenApiSecurityRequirement()
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type=ReferenceType.SecurityScheme,
                                Id="Bearer"
                            },
                            Scheme="oauth2",
                            Name="Bearer",
                            In=ParameterLocation.Header
                        },
                        new List<string>()
                    }
                });

                // The XML file name is the running assembly's name plus .xml, looked up beside the
                // binaries, so the build must emit its doc file there under that name.
                var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                config.IncludeXmlComments(xmlPath, false);
            });
        }

        public static void ConfigureSwaggerGroups(this IApplicationBuilder appBuilder)
        {
            appBuilder.UseSwaggerUI(config =>
            {
                config.SwaggerEndpoint("/swagger/Security/swagger.json", "Security");
                config.SwaggerEndpoint("/swagger/General_V2/swagger.json", "General_V2");
                config.SwaggerEndpoint("/swagger/Beta_V3/swagger.json", "Beta_V3");
                config.SwaggerEndpoint("/swagger/TelretiaMobile/swagger.json", "TelretiaMobile");
                // The UI is served under /api-docs, while the JSON paths above stay under
                // /swagger.
                config.RoutePrefix = "api-docs";
            });
        }
    }

}
