// Stand-in of nopCommerce's settings defaults (Nop.Services.Configuration): the settings cache key.
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

/// <summary>Cache keys of the settings.</summary>
public static class NopSettingsDefaults
{
    /// <summary>All settings rows, grouped by key.</summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", SettingsPrefix);

    /// <summary>Prefix of the settings cache keys.</summary>
    public static string SettingsPrefix => "Nop.setting.";
}
