using Microsoft.AspNetCore.Builder;
using PelraRio.ErrorHandling.Middleware;

namespace PelraRio.ErrorHandling.Extensions
{
    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// Registers Error Handling Middleware
        /// </summary>
        /// <param name="builder">Application Instance</param>
        /// <returns>Returns an application builder setup to handle all errors by customized format.</returns>
        public static IApplicationBuilder UseScaleitErrorHandler(this IApplicationBuilder builder)
        {
            // Order matters: the rewind middleware is registered before the error handler, so it
            // runs first for every request.
            return builder.UseMiddleware<EnableHttpRewindMiddleware>().UseMiddleware<ErrorHandlingMiddleware>();
        }
    }
}
