// Stand-in of nopCommerce's plug-in base types (Nop.Services.Plugins): the interfaces and base class a plug-in implements.
namespace Nop.Services.Plugins;

/// <summary>A plug-in the host installs, updates, uninstalls and configures.</summary>
public interface IPlugin
{
    /// <summary>URL of the plug-in's configuration page.</summary>
    string GetConfigurationPageUrl();

    Task InstallAsync();

    Task UninstallAsync();

    Task UpdateAsync(string currentVersion, string targetVersion);
}

/// <summary>A plug-in of the "Misc" group.</summary>
public interface IMiscPlugin : IPlugin
{
}

/// <summary>Base of plug-ins: the steps do nothing unless the plug-in overrides them.</summary>
public abstract class BasePlugin : IPlugin
{
    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}
