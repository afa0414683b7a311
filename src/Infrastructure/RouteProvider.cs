using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute(SquarespaceMigrationDefaults.ConfigurationRouteName, "Plugins/SquarespaceMigration/Configure", new { controller = "SquarespaceMigration", action = "Configure", area = "Admin" });
            endpointRouteBuilder.MapControllerRoute(SquarespaceMigrationDefaults.DashboardRouteName, "Admin/SquarespaceMigration/Index", new { controller = "SquarespaceMigration", action = "Index", area = "Admin" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;
    }
}
