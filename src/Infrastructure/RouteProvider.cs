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
        /// Base path of the plug-in's files, under which the job runner's synthetic request is placed
        /// </summary>
        public static string PluginBasePath => "Plugins/Misc.SquarespaceMigrationToolkit";

        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            endpointRouteBuilder.MapControllerRoute(SquarespaceMigrationDefaults.ConfigurationRouteName, "Admin/SquarespaceMigrationSettings/Configure", new { controller = "SquarespaceMigrationSettings", action = "Configure", area = "Admin" });
            endpointRouteBuilder.MapControllerRoute(SquarespaceMigrationDefaults.DashboardRouteName, "Admin/SquarespaceMigrationRun/Index", new { controller = "SquarespaceMigrationRun", action = "Index", area = "Admin" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;
    }
}
