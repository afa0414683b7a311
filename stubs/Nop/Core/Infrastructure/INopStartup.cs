// Stand-in of nopCommerce's INopStartup (Nop.Core.Infrastructure): a plug-in's part of the host's start.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Configures services and middleware at the host's start; the host calls them in <see cref="Order"/>.</summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}
