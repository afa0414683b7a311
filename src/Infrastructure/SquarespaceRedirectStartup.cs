using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the Squarespace redirect middleware in the request pipeline.
/// </summary>
public class SquarespaceRedirectStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Services are resolved per request from the scoped provider - nothing to register here.
    }

    public void Configure(IApplicationBuilder application)
    {
        application.UseMiddleware<SquarespaceRedirectMiddleware>();
    }

    /// <summary>
    /// Position of this startup in the application pipeline.
    /// </summary>
    public int Order => 101;
}
