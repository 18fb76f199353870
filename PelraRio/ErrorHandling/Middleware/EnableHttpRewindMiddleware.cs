/*
 * Middleware that turns on request body buffering and then passes the request on, so later
 * handlers can rewind and reread the body.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace PelraRio.ErrorHandling.Middleware
{
    public class EnableHttpRewindMiddleware
    {
        private readonly RequestDelegate _next;

        public EnableHttpRewindMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            // This must happen before any later code reads the body.
            httpContext.Request.EnableBuffering();
            await _next.Invoke(httpContext);
        }
    }
}
