// Stand-in of nopCommerce's setting service (Nop.Services.Configuration): settings classes stored property by property
// in the Setting table, key "classname.propertyname" in lower case, per store with store 0 as the default.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>Loads and saves settings.</summary>
public interface ISettingService
{
    /// <summary>Loads a settings class: each property from the store's value, else the default store's, else its initial value.</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    /// <summary>Loads a settings class given by its type.</summary>
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    /// <summary>Saves every property of a settings class for the store.</summary>
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>Saves one property of a settings class for the store.</summary>
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Saves one property for the store when it is overridden there (or the store is the default one), else removes the
    /// store's own value so the default applies.
    /// </summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>Whether the store has its own value of the property.</summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>Deletes every stored value of a settings class.</summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    /// <summary>All setting rows.</summary>
    Task<IList<Setting>> GetAllSettingsAsync();

    /// <summary>The value of a key for the store (or the default store's when <paramref name="loadSharedValueIfNotFound"/>), else the default value.</summary>
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>Sets the value of a key for the store.</summary>
    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    /// <summary>The key of a property of a settings class.</summary>
    string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();

    /// <summary>Drops the cached settings.</summary>
    Task ClearCacheAsync();
}

/// <summary>Setting service over the Setting table.</summary>
public class SettingService : ISettingService
{
    protected readonly IRepository<Setting> _settingRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    /// <summary>A stored value of a key for one store.</summary>
    protected record SettingValue(int Id, int StoreId, string Value);

    /// <summary>All settings by key (lower case), cached.</summary>
    protected virtual async Task<IDictionary<string, IList<SettingValue>>> GetAllSettingsDictionaryAsync()
    {
        return await _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, async () =>
        {
            var settings = await _settingRepository.Table.ToListAsync();
            IDictionary<string, IList<SettingValue>> dictionary = new Dictionary<string, IList<SettingValue>>();
            foreach (var setting in settings)
            {
                var key = setting.Name.Trim().ToLowerInvariant();
                if (!dictionary.TryGetValue(key, out var values))
                    dictionary[key] = values = new List<SettingValue>();
                values.Add(new SettingValue(setting.Id, setting.StoreId, setting.Value));
            }

            return dictionary;
        });
    }

    /// <summary>The stored value of the key for the store, falling back to the default store; null when none.</summary>
    protected virtual async Task<string> GetSettingValueAsync(string key, int storeId)
    {
        var settings = await GetAllSettingsDictionaryAsync();
        if (!settings.TryGetValue(key.Trim().ToLowerInvariant(), out var values))
            return null;

        var value = values.FirstOrDefault(v => v.StoreId == storeId);
        if (value == null && storeId > 0)
            value = values.FirstOrDefault(v => v.StoreId == 0);

        return value?.Value;
    }

    /// <summary>The properties of a settings class that are stored.</summary>
    protected static IEnumerable<PropertyInfo> GetSettingProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    protected static string GetKey(Type type, string propertyName) => (type.Name + "." + propertyName).ToLowerInvariant();

    /// <summary>Text of a value as stored.</summary>
    protected static string ToStoredValue(object value, Type type)
    {
        if (value == null)
            return string.Empty;

        type = Nullable.GetUnderlyingType(type) ?? type;
        if (value is DateTime dateTime)
            return dateTime.ToString("o", CultureInfo.InvariantCulture);

        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)))
            return converter.ConvertToInvariantString(value);

        // Types without a two-way string converter are stored as JSON in this stub, whereas
        // nopCommerce stores setting values only through type converters.
        return System.Text.Json.JsonSerializer.Serialize(value, type);
    }

    /// <summary>Value of a stored text; false when it can't be read as the type.</summary>
    protected static bool TryFromStoredValue(string text, Type type, out object value)
    {
        value = null;
        if (type == typeof(string))
        {
            value = text;
            return true;
        }

        var underlying = Nullable.GetUnderlyingType(type);
        if (string.IsNullOrEmpty(text))
            return underlying != null || !type.IsValueType;

        try
        {
            var target = underlying ?? type;
            if (target == typeof(DateTime))
                value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            else
            {
                var converter = TypeDescriptor.GetConverter(target);
                // JSON is likewise read back here for types whose converter can't take a string;
                // nopCommerce skips such properties when loading a settings class.
                value = converter.CanConvertFrom(typeof(string))
                    ? converter.ConvertFromInvariantString(text)
                    : System.Text.Json.JsonSerializer.Deserialize(text, target);
            }

            return true;
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException
                                              or System.Text.Json.JsonException or InvalidCastException)
        {
            return false;
        }
    }

    protected static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' doesn't refer to a property.", nameof(keySelector));

        return property;
    }

    protected virtual async Task DeleteSettingAsync(string key, int storeId)
    {
        key = key.Trim().ToLowerInvariant();
        await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
    }

    #endregion

    #region Methods

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = Activator.CreateInstance(type) as ISettings
            ?? throw new ArgumentException($"{type} is not a settings class.", nameof(type));

        foreach (var property in GetSettingProperties(type))
        {
            var text = await GetSettingValueAsync(GetKey(type, property.Name), storeId);
            if (text == null)
                continue;

            if (TryFromStoredValue(text, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        ArgumentNullException.ThrowIfNull(settings);

        foreach (var property in GetSettingProperties(typeof(T)))
            await SetSettingAsync(GetKey(typeof(T), property.Name), ToStoredValue(property.GetValue(settings), property.PropertyType), storeId, false);

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var property = GetProperty(keySelector);
        await SetSettingAsync(GetKey(typeof(T), property.Name), ToStoredValue(property.GetValue(settings), property.PropertyType), storeId, clearCache);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, false);
        else
            await DeleteSettingAsync(GetSettingKey(settings, keySelector), storeId);

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        var all = await GetAllSettingsDictionaryAsync();

        return all.TryGetValue(key, out var values) && values.Any(value => value.StoreId == storeId);
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties(typeof(T)).Select(property => GetKey(typeof(T), property.Name)).ToList();
        await _settingRepository.DeleteAsync(setting => keys.Contains(setting.Name));
        await ClearCacheAsync();
    }

    public virtual async Task<IList<Setting>> GetAllSettingsAsync() =>
        await _settingRepository.Table.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId).ToListAsync();

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrWhiteSpace(key))
            return defaultValue;

        var all = await GetAllSettingsDictionaryAsync();
        if (!all.TryGetValue(key.Trim().ToLowerInvariant(), out var values))
            return defaultValue;

        var value = values.FirstOrDefault(v => v.StoreId == storeId)
            ?? (loadSharedValueIfNotFound && storeId > 0 ? values.FirstOrDefault(v => v.StoreId == 0) : null);

        // Text that can't be read as T gives the default value in this stub; nopCommerce converts
        // it with a type converter, which throws on such text.
        return value != null && TryFromStoredValue(value.Value, typeof(T), out var result) ? (T)result : defaultValue;
    }

    public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        key = key.Trim().ToLowerInvariant();
        var text = value as string ?? ToStoredValue(value, typeof(T));

        var setting = await _settingRepository.Table
            .Where(s => s.Name == key && s.StoreId == storeId)
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync();

        if (setting != null)
        {
            setting.Value = text;
            await _settingRepository.UpdateAsync(setting, false);
        }
        else
        {
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId }, false);
        }

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector)
        where TSettings : ISettings, new() =>
        GetKey(typeof(TSettings), GetProperty(keySelector).Name);

    public virtual async Task ClearCacheAsync() =>
        await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsPrefix);

    #endregion
}
