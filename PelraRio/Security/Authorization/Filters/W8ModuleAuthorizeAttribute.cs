using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Security.Authorization.Filters
{
    /// <summary>
    /// The yard modules an action can be guarded by; each stands for the weighing table it works on.
    /// </summary>
    public enum W8Module
    {
        Invoicing
    }

    /// <summary>
    /// The permission a module action asks for, as the table permission it needs.
    /// </summary>
    public enum W8Permission
    {
        Read = AuthTablePermissions.Read
    }

    /// <summary>
    /// Refuses a request before the action runs unless its session has the permission on the
    /// module's table at the route's location.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class W8ModuleAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public W8Module Module { get; }
        public W8Permission Permission { get; }

        public W8ModuleAuthorizeAttribute(W8Module module, W8Permission permission)
        {
            Module = module;
            Permission = permission;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var ixdero = context.HttpContext.RequestServices.GetRequiredService<iW8Bundle>();
            int? locationId = int.TryParse(context.RouteData.Values["locationId"]?.ToString(), out var id) ? id : null;
            var table = Module switch
            {
                W8Module.Invoicing => typeof(Invoices),
                _ => throw new NotSupportedException($"Module {Module} is unknown")
            };

            await ixdero.AuthSvc.AuthorizeAsync(context.HttpContext.Request, locationId, table, (AuthTablePermissions)Permission);
        }
    }
}
