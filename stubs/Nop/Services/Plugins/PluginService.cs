// Stand-in of nopCommerce's plug-in service (Nop.Services.Plugins): the plug-ins the host registered at start, with their
// installed state kept in the Setting table.
using Nop.Services.Configuration;

namespace Nop.Services.Plugins;

/// <summary>Which plug-ins to return.</summary>
public enum LoadPluginsMode
{
    All = 0,
    InstalledOnly = 10,
    NotInstalledOnly = 20
}

/// <summary>What the host knows of a plug-in.</summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public string Group { get; set; }

    public string Version { get; set; }

    /// <summary>The plug-in's class (implements <see cref="IPlugin"/>).</summary>
    public Type PluginType { get; set; }

    public bool Installed { get; set; }
}

/// <summary>Finds plug-ins and records whether they are installed.</summary>
public interface IPluginService
{
    /// <summary>The plug-in of the system name (of type <typeparamref name="TPlugin"/>, in the load mode), or null.</summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

    /// <summary>The plug-ins of type <typeparamref name="TPlugin"/> in the load mode.</summary>
    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin;

    /// <summary>Records the plug-in as installed.</summary>
    Task MarkPluginAsInstalledAsync(string systemName);

    /// <summary>Records the plug-in as not installed.</summary>
    Task MarkPluginAsUninstalledAsync(string systemName);
}

/// <summary>Plug-in service over the plug-ins the host registered in <see cref="Descriptors"/>.</summary>
public class PluginService : IPluginService
{
    /// <summary>Key of the setting that lists the installed plug-ins' system names, comma-separated.</summary>
    public static string InstalledPluginsSettingName => "pluginsinfo.installedpluginnames";

    /// <summary>The plug-ins the host loaded; the host adds them at start.</summary>
    public static IList<PluginDescriptor> Descriptors { get; } = new List<PluginDescriptor>();

    protected readonly ISettingService _settingService;

    public PluginService(ISettingService settingService)
    {
        _settingService = settingService;
    }

    protected virtual async Task<IList<string>> GetInstalledPluginNamesAsync()
    {
        var value = await _settingService.GetSettingByKeyAsync<string>(InstalledPluginsSettingName);

        return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    protected virtual async Task SaveInstalledPluginNamesAsync(IEnumerable<string> names) =>
        await _settingService.SetSettingAsync(InstalledPluginsSettingName, string.Join(",", names.Distinct(StringComparer.OrdinalIgnoreCase)));

    public virtual async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
        where TPlugin : class, IPlugin
    {
        var installed = await GetInstalledPluginNamesAsync();
        var descriptors = new List<PluginDescriptor>();

        foreach (var descriptor in Descriptors.Where(d => d.PluginType != null && typeof(TPlugin).IsAssignableFrom(d.PluginType)))
        {
            descriptor.Installed = installed.Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase);

            if (loadMode == LoadPluginsMode.All
                || (loadMode == LoadPluginsMode.InstalledOnly && descriptor.Installed)
                || (loadMode == LoadPluginsMode.NotInstalledOnly && !descriptor.Installed))
                descriptors.Add(descriptor);
        }

        return descriptors;
    }

    public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
        (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
            .FirstOrDefault(descriptor => string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase));

    public virtual async Task MarkPluginAsInstalledAsync(string systemName)
    {
        ArgumentException.ThrowIfNullOrEmpty(systemName);

        await SaveInstalledPluginNamesAsync((await GetInstalledPluginNamesAsync()).Append(systemName));
    }

    public virtual async Task MarkPluginAsUninstalledAsync(string systemName)
    {
        ArgumentException.ThrowIfNullOrEmpty(systemName);

        await SaveInstalledPluginNamesAsync((await GetInstalledPluginNamesAsync())
            .Where(name => !string.Equals(name, systemName, StringComparison.OrdinalIgnoreCase)));
    }
}
