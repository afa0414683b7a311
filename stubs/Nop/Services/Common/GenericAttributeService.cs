// Stand-in of nopCommerce's generic attribute service (Nop.Services.Common): key/value attributes of any entity in the
// GenericAttribute table, grouped by the entity's class name.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

/// <summary>Reads and writes generic attributes.</summary>
public interface IGenericAttributeService
{
    /// <summary>The value of an entity's attribute in the store, or the default value when it has none.</summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Sets an entity's attribute in the store; a null or empty value removes it.</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);

    /// <summary>Deletes an attribute.</summary>
    Task DeleteAttributeAsync(GenericAttribute attribute);
}

/// <summary>Generic attribute service over the GenericAttribute table.</summary>
public class GenericAttributeService : IGenericAttributeService
{
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    #region Utilities

    protected virtual async Task<GenericAttribute> GetStoredAttributeAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        var entityId = entity.Id;

        // The key is compared exactly, so letter case is left to the database collation.
        // nopCommerce matches the key case-insensitively among the entity's attributes in the
        // store.
        return await _genericAttributeRepository.Table
            .Where(attribute => attribute.EntityId == entityId && attribute.KeyGroup == keyGroup && attribute.Key == key && attribute.StoreId == storeId)
            .OrderBy(attribute => attribute.Id)
            .FirstOrDefaultAsync();
    }

    protected static string ToText(object value) => value switch
    {
        null => null,
        string text => text,
        DateTime dateTime => dateTime.ToString("o", CultureInfo.InvariantCulture),
        _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
    };

    protected static bool TryFromText<T>(string text, out T value)
    {
        value = default;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            object result = type == typeof(string) ? text
                : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            value = (T)result;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException or InvalidCastException)
        {
            return false;
        }
    }

    #endregion

    #region Methods

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var attribute = await GetStoredAttributeAsync(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return defaultValue;

        // A stored text that cannot be converted to TPropType gives defaultValue in this stub.
        // nopCommerce converts with CommonHelper.To, which throws on such text.
        return TryFromText<TPropType>(attribute.Value, out var value) ? value : defaultValue;
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(key);

        var text = ToText(value);
        var attribute = await GetStoredAttributeAsync(entity, key, storeId);

        if (attribute != null)
        {
            if (string.IsNullOrWhiteSpace(text))
                await DeleteAttributeAsync(attribute);
            else
            {
                attribute.Value = text;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }

            return;
        }

        if (string.IsNullOrWhiteSpace(text))
            return;

        await _genericAttributeRepository.InsertAsync(new GenericAttribute
        {
            EntityId = entity.Id,
            KeyGroup = entity.GetType().Name,
            Key = key,
            Value = text,
            StoreId = storeId
        });
    }

    public virtual async Task DeleteAttributeAsync(GenericAttribute attribute) =>
        await _genericAttributeRepository.DeleteAsync(attribute);

    #endregion
}
