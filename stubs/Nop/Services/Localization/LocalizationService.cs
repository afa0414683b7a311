// Stand-in of nopCommerce's localization service (Nop.Services.Localization): resource texts of the working language in
// the LocaleStringResource table, falling back to the key itself.
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>Resource texts.</summary>
public interface ILocalizationService
{
    /// <summary>The text of the resource in the working language, or the key itself when there is none.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// The text of an enum value: resource "Enums.{enum type's full name}.{value name}", else the value's name in words.
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    /// <summary>Adds or updates the resources (key → text) of the language (null: every language).</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Deletes the resources of the language (null: every language).</summary>
    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
}

/// <summary>Localization service over the LocaleStringResource table.</summary>
public partial class LocalizationService : ILocalizationService
{
    protected readonly IRepository<Language> _languageRepository;
    protected readonly IRepository<LocaleStringResource> _localeStringResourceRepository;
    protected readonly IWorkContext _workContext;

    public LocalizationService(IRepository<Language> languageRepository,
        IRepository<LocaleStringResource> localeStringResourceRepository,
        IWorkContext workContext)
    {
        _languageRepository = languageRepository;
        _localeStringResourceRepository = localeStringResourceRepository;
        _workContext = workContext;
    }

    #region Utilities

    [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex WordBoundaryRegex();

    protected static string NormalizeKey(string resourceKey) => (resourceKey ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>The stored text of the resource in the language, or null.</summary>
    protected virtual async Task<string> FindResourceValueAsync(string resourceKey, int languageId)
    {
        var key = NormalizeKey(resourceKey);

        return await _localeStringResourceRepository.Table
            .Where(resource => resource.LanguageId == languageId && resource.ResourceName.ToLower() == key)
            .OrderBy(resource => resource.Id)
            .Select(resource => resource.ResourceValue)
            .FirstOrDefaultAsync();
    }

    protected virtual async Task<int> GetLanguageIdAsync(int? languageId) =>
        languageId is > 0 ? languageId.Value : (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;

    protected virtual async Task<IList<int>> GetLanguageIdsAsync(int? languageId) =>
        languageId is > 0 ? [languageId.Value] : await _languageRepository.Table.Select(language => language.Id).ToListAsync();

    #endregion

    #region Methods

    public virtual async Task<string> GetResourceAsync(string resourceKey)
    {
        var languageId = await GetLanguageIdAsync(null);
        var value = languageId == 0 ? null : await FindResourceValueAsync(resourceKey, languageId);

        // A missing resource falls back to the key here without the warning that nopCommerce
        // writes to its log when a resource string is not found.
        return value ?? resourceKey;
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("T must be an enumerated type");

        var name = enumValue.ToString();
        var languageIdToUse = await GetLanguageIdAsync(languageId);
        var value = languageIdToUse == 0 ? null : await FindResourceValueAsync($"Enums.{typeof(TEnum)}.{name}", languageIdToUse);

        return !string.IsNullOrEmpty(value) ? value : WordBoundaryRegex().Replace(name, " ");
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        ArgumentNullException.ThrowIfNull(resources);

        foreach (var id in await GetLanguageIdsAsync(languageId))
        {
            var stored = (await _localeStringResourceRepository.Table.Where(resource => resource.LanguageId == id).ToListAsync())
                .GroupBy(resource => NormalizeKey(resource.ResourceName))
                .ToDictionary(group => group.Key, group => group.First());

            var inserted = new List<LocaleStringResource>();
            var updated = new List<LocaleStringResource>();
            foreach (var (name, text) in resources)
            {
                var key = NormalizeKey(name);
                if (string.IsNullOrEmpty(key))
                    continue;

                if (stored.TryGetValue(key, out var resource))
                {
                    if (resource.ResourceValue == text)
                        continue;
                    resource.ResourceValue = text;
                    updated.Add(resource);
                }
                else
                {
                    resource = new LocaleStringResource { LanguageId = id, ResourceName = key, ResourceValue = text };
                    stored[key] = resource;
                    inserted.Add(resource);
                }
            }

            await _localeStringResourceRepository.InsertAsync(inserted, false);
            await _localeStringResourceRepository.UpdateAsync(updated, false);
        }
    }

    public virtual async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        ArgumentNullException.ThrowIfNull(resourceNames);

        var keys = resourceNames.Select(NormalizeKey).Distinct().ToList();
        foreach (var chunk in keys.Chunk(500))
        {
            await _localeStringResourceRepository.DeleteAsync(resource =>
                (languageId == null || resource.LanguageId == languageId) && chunk.Contains(resource.ResourceName.ToLower()));
        }
    }

    #endregion
}
