/*
 * Records failed API calls: the request body is read and rewound, the response is captured in a
 * memory stream, and exceptions thrown further down the pipeline become camelCase JSON error
 * responses. Once the request ends, any status of 400 or above except 404 is saved as a log row
 * through a database context taken from a new service scope. Before each save, log rows older than
 * fifteen days are deleted. The request's location is found from headers or route values. The
 * reason and details go to the client, while the exception text is kept only in the log.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PelraRio.Classes.Security.Session;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PelraRio.ErrorHandling.Middleware
{
    public class ErrorHandlingMiddleware
    {
        /// <summary>
        /// Invoked once per request to run the rest of the pipeline; its output is captured in
        /// InvokeAsync.
        /// </summary>
        private readonly RequestDelegate? _next = null;
        /// <summary>
        /// The provider the middleware is built with; LogErrorResponseAsync makes a fresh scope
        /// from it for each logged error.
        /// </summary>
        private readonly IServiceProvider? _svcProvider;

        public ErrorHandlingMiddleware(RequestDelegate next, IServiceProvider svcProvider)
        {
            _next = next;
            _svcProvider = svcProvider;
        }

        /// <summary>
        /// Deletes old log rows with a parameterized raw command on the context's own connection,
        /// opening it first if needed. Any exception is caught and ignored, so the insert in
        /// LogErrorResponseAsync still runs.
        /// </summary>
        private async Task<object> DeleteOldRequestsAsync(iW8SettingsSecurityContext iw8Ctx)
        {
            try
            {
                var conn = iw8Ctx.Database.GetDbConnection();
                if(conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                using var ctxCommand = conn.CreateCommand();
                ctxCommand.CommandText = "DELETE FROM ixdeRo_APIErrorLogs WHERE RecordCreated < @cutoff;";
                var cutoffParam = ctxCommand.CreateParameter();
                cutoffParam.ParameterName = "@cutoff";
                cutoffParam.Value = DateTime.Now.AddDays(-15);
                ctxCommand.Parameters.Add(cutoffParam);
                await ctxCommand.ExecuteNonQueryAsync();
            }
            catch
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Null properties are dropped, so an ErrorResultView built without an exception has no
        /// exceptionMessage key.
        /// </summary>
        private static string SerializeErrorBody(object errorBody)
        {
            return JsonConvert.SerializeObject(errorBody, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
        }

        /// <summary>
        /// The content type is set only if headers have not gone out yet. The status and body are
        /// then written, and the serialized text is returned.
        /// </summary>
        private string SetErrorResponse(HttpContext httpContext, HttpStatusCode status, object errorBody)
        {
            string responseBody = SerializeErrorBody(errorBody);
            if (!httpContext.Response.HasStarted)
            {
                httpContext.Response.ContentType = "application/json";
            }
            httpContext.Response.StatusCode = (int)status;
            httpContext.Response.WriteAsync(responseBody);
            return responseBody;
        }

        /// <summary>
        /// With X-COMPANY-ID above 0 and a numeric X-LOCATION-REFNO, the id comes from the location
        /// matching both. For example, company 5 with ref 2 gives that row's Id, or null when none
        /// exists. With a company but no ref number, the route value is ignored and null is
        /// returned. Without a company, a route id above 0 is returned only if that location
        /// exists.
        /// </summary>
        private int? GetLocationIdFromRequest(HttpRequest httpRequest, iW8SettingsSecurityContext iw8Ctx)
        {
            int locationId = 0;
            int companyId = 0;
            int.TryParse(httpRequest.Headers["X-COMPANY-ID"], out companyId);
            var routeVals = httpRequest.RouteValues; //Special for this project since it has YardId param in routes.
            if (routeVals != null)
            {
                // Keys are compared in upper case, so yardId and LocationId both match. A missing
                // key gives a null string, TryParse fails and locationId stays 0.
                var locationIdFromRoute = routeVals.FirstOrDefault(routeVal => routeVal.Key.ToUpper() == "YARDID" || routeVal.Key.ToUpper() == "LOCATIONID").Value?.ToString().Trim();
                int.TryParse(locationIdFromRoute, out locationId);
            }
            if (companyId > 0)
            {
                int locationRefNo = 0;
                if (int.TryParse(httpRequest.Headers["X-LOCATION-REFNO"], out locationRefNo))
                {
                    locationId = iw8Ctx.IW8Locations.Where(location => location.CompanyId == companyId && location.RefNo == locationRefNo).Select(location => location.Id).FirstOrDefault();
                    return locationId <= 0 ? null : locationId;
                }
            }
            else if (locationId > 0)
            {
                if (iw8Ctx.IW8Locations.Any(location => location.Id == locationId))
                {
                    return locationId;
                }
            }

            return null;
        }

        /// <summary>
        /// Order is session, purge of old rows, location lookup, then insert. If the session lookup
        /// fails, session stays null and RequestUserID is stored as null.
        /// </summary>
        private async Task LogErrorResponseAsync(DateTimeOffset requestTime, string requestBody, string responseBody, HttpContext httpContext)
        {
            // The scope, and the context resolved from it, are disposed when this method returns.
            using var svcScope = _svcProvider.CreateScope();

            //DbContexts
            var iw8Ctx = svcScope.ServiceProvider.GetService<iW8SettingsSecurityContext>();

            //Get Session
            PelraRio.Security.Authorization.TelretiaAuthorization scaleitauth = new PelraRio.Security.Authorization.TelretiaAuthorization(iw8Ctx, null);
            SessionDetails? session = null;
            try
            {
                session = scaleitauth.GetSessionDetails(httpContext.Request);
            }
            catch
            {
            }

            //Delete old records
            await DeleteOldRequestsAsync(iw8Ctx);

            //Get LocationId
            var locationId = GetLocationIdFromRequest(httpContext.Request, iw8Ctx);

            //Construct error log
            var errorLog = new IW8APIErrorLog
            {
                ID = Guid.NewGuid(),
                RecordCreated = DateTime.UtcNow,
                RequestTime = requestTime,
                RequestMethod = httpContext.Request.Method,
                RequestURI = $"{httpContext.Request.Path}{httpContext.Request.QueryString}",
                RequestBody = requestBody,
                RequestUserID = session?.AccountId,
                RequestLocationID = locationId,
                ResponseTime = DateTimeOffset.UtcNow,
                ResponseCode = httpContext.Response.StatusCode,
                ResponseBody = responseBody
            };

            iw8Ctx.IW8APIErrorLogs.Add(errorLog);
            await iw8Ctx.SaveChangesAsync();
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            var requestTime = DateTimeOffset.UtcNow;
            var originalResponseBody = httpContext.Response.Body;
            string responseBody = null; //Generating In Customized Format

            #region Request Rewind

            var httpRequest = httpContext.Request;
            // Buffering lets the body be read here and again by later handlers. The reader is told
            // to leave the stream open, and Position is reset to 0 so downstream reads start at
            // the beginning.
            httpRequest.EnableBuffering();
            string requestBody;
            using (StreamReader reader = new StreamReader(httpRequest.Body, Encoding.UTF8, true, 1024, true))
            {
                requestBody = await reader.ReadToEndAsync();
            };
            httpRequest.Body.Position = 0;

            #endregion Request Rewind

            try
            {
                using (var memStream = new MemoryStream()) //Out Source Is This Memory Stream
                {
                    // Later middleware writes into memStream, so the response text can be read for
                    // the log and then copied to the real body.
                    httpContext.Response.Body = memStream;
                    await _next(httpContext);

                    memStream.Position = 0;
                    responseBody = await new StreamReader(memStream).ReadToEndAsync();
                    memStream.Position = 0;

                    await memStream.CopyToAsync(originalResponseBody);
                }
            }
            catch (Exception ex) /*GlobalExceptionHandler*/
            {
                // The original stream must be restored because memStream is disposed when the
                // using block exits.
                httpContext.Response.Body = originalResponseBody;
                // For an IScaleitException, either the exception itself or its inner exception,
                // its status code is used. The client gets the reason and details, and the logged
                // body also includes the exception type and message.
                if (ex is IScaleitException exception)
                {
                    var errorView = new ErrorResultView(exception.ErrorReason, exception.ErrorDetails, ex);
                    SetErrorResponse(httpContext, exception.StatusCode, new ErrorResultView(errorView.ErrorReason, errorView.ErrorDetails));
                    responseBody = SerializeErrorBody(errorView);
                }
                else if (ex.InnerException is IScaleitException innerException)
                {
                    var errorView = new ErrorResultView(innerException.ErrorReason, innerException.ErrorDetails, ex);
                    SetErrorResponse(httpContext, innerException.StatusCode, new ErrorResultView(errorView.ErrorReason, errorView.ErrorDetails));
                    responseBody = SerializeErrorBody(errorView);
                }
                else //Other errors
                {
                    // InvalidOperationException maps to 400, and everything else to 500. The
                    // client sees only the generic reason, since null details are left out, while
                    // the log keeps ex.Message.
                    var httpStatusCode = HttpStatusCode.InternalServerError;
                    if (ex is InvalidOperationException)
                    {
                        httpStatusCode = HttpStatusCode.BadRequest;
                    }
                    var errorView = new ErrorResultView("Exception thrown while trying to complete the request", ex.Message, ex);
                    SetErrorResponse(httpContext, httpStatusCode, new ErrorResultView(errorView.ErrorReason, null));
                    responseBody = SerializeErrorBody(errorView);
                }
            }
            finally
            {
                // Failures without an exception are logged too, such as a 400 returned by a
                // controller, with the captured body; a 404 is never logged.
                if (httpContext.Response.StatusCode >= 400 && httpContext.Response.StatusCode != 404)
                    await LogErrorResponseAsync(requestTime, requestBody, responseBody, httpContext);
            }
        }
    }
}
