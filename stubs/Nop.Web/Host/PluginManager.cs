// Stand-in of nopCommerce's plug-in manager: installs, uninstalls and updates the plug-in; which plug-ins are
// installed is kept by the plug-in service.
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using Nop.Services.Plugins;

namespace Nop.Web.Host;

public class PluginManager
{
    private readonly IServiceProvider _serviceProvider;

    public PluginManager(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        if (PluginService.Descriptors.All(d => d.SystemName != SystemName))
            PluginService.Descriptors.Add(new PluginDescriptor
            {
                SystemName = SystemName,
                FriendlyName = "Squarespace Migration Toolkit",
                Group = "Misc",
                Version = TargetVersion,
                PluginType = typeof(SquarespaceMigrationPlugin)
            });
    }

    public static string SystemName => SquarespaceMigrationDefaults.SystemName;

    public static string TargetVersion => typeof(SquarespaceMigrationPlugin).Assembly.GetName().Version!.ToString();

    public async Task<bool> IsInstalledAsync()
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        var descriptor = await scope.ServiceProvider.GetRequiredService<IPluginService>()
            .GetPluginDescriptorBySystemNameAsync<IPlugin>(SystemName, LoadPluginsMode.All);
        return descriptor?.Installed == true;
    }

    /// <summary>Install: the plug-in's own install, then its schema migration.</summary>
    public async Task InstallAsync()
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<SquarespaceMigrationPlugin>().InstallAsync();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
        await scope.ServiceProvider.GetRequiredService<IPluginService>().MarkPluginAsInstalledAsync(SystemName);
    }

    /// <summary>Uninstall: the plug-in's own uninstall, then its schema migration down.</summary>
    public async Task UninstallAsync()
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<SquarespaceMigrationPlugin>().UninstallAsync();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateDown(HostSchemaMigration.HostVersion);
        await scope.ServiceProvider.GetRequiredService<IPluginService>().MarkPluginAsUninstalledAsync(SystemName);
    }

    /// <summary>Update: the plug-in's update to this build's version; the data stays.</summary>
    public async Task UpdateAsync()
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        // Both arguments are this build's version, so the plug-in's update sees no version change
        // in this stub; nopCommerce's plug-in service passes the previously installed version
        // first and the new target version second.
        await scope.ServiceProvider.GetRequiredService<SquarespaceMigrationPlugin>().UpdateAsync(TargetVersion, TargetVersion);
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
    }
}
