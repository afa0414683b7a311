// Stand-in of nopCommerce's URL record service (Nop.Services.Seo): slugs of entities, their validation and uniqueness.
using System.Globalization;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Data;

namespace Nop.Services.Seo;

/// <summary>Slugs (URL records) of entities: one active slug per entity and language, older ones kept inactive.</summary>
public interface IUrlRecordService
{
    Task<UrlRecord> GetBySlugAsync(string slug);

    Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0);

    Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls);

    Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;

    Task<string> ValidateSeNameAsync(int entityId, string entityName, string seName, string name, bool ensureNotEmpty);

    Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;

    Task InsertUrlRecordAsync(UrlRecord urlRecord);

    Task UpdateUrlRecordAsync(UrlRecord urlRecord);
}

public class UrlRecordService : IUrlRecordService
{
    /// <summary>Longest slug the table keeps.</summary>
    protected const int SlugMaxLength = 400;

    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly SeoSettings _seoSettings;

    public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, SeoSettings seoSettings)
    {
        _urlRecordRepository = urlRecordRepository;
        _seoSettings = seoSettings;
    }

    #region URL records

    /// <summary>The URL record of a slug (case-insensitive), active or not; an active one comes first.</summary>
    public virtual async Task<UrlRecord> GetBySlugAsync(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return null;
        var lowered = slug.ToLowerInvariant();
        return await _urlRecordRepository.Table
            .Where(ur => ur.Slug.ToLower() == lowered)
            .OrderByDescending(ur => ur.IsActive).ThenBy(ur => ur.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>The entity's active slug in the language, or an empty string.</summary>
    public virtual async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0)
    {
        var record = await _urlRecordRepository.Table
            .Where(ur => ur.EntityId == entityId && ur.EntityName == entityName && ur.LanguageId == languageId && ur.IsActive)
            .OrderByDescending(ur => ur.Id)
            .FirstOrDefaultAsync();
        return record?.Slug ?? string.Empty;
    }

    public virtual Task InsertUrlRecordAsync(UrlRecord urlRecord) => _urlRecordRepository.InsertAsync(urlRecord);

    public virtual Task UpdateUrlRecordAsync(UrlRecord urlRecord) => _urlRecordRepository.UpdateAsync(urlRecord);

    /// <summary>Makes the slug the entity's active one in the language (an empty slug deactivates the current one).</summary>
    public virtual async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
    {
        ArgumentNullException.ThrowIfNull(entity);
        var entityName = entity.GetType().Name;
        var records = await _urlRecordRepository.Table
            .Where(ur => ur.EntityId == entity.Id && ur.EntityName == entityName && ur.LanguageId == languageId)
            .OrderByDescending(ur => ur.Id)
            .ToListAsync();
        var active = records.FirstOrDefault(ur => ur.IsActive);

        if (string.IsNullOrWhiteSpace(slug))
        {
            if (active != null)
            {
                active.IsActive = false;
                await _urlRecordRepository.UpdateAsync(active);
            }

            return;
        }

        if (active != null && string.Equals(active.Slug, slug, StringComparison.OrdinalIgnoreCase))
            return;

        var former = records.FirstOrDefault(ur => !ur.IsActive && string.Equals(ur.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (former != null)
        {
            former.IsActive = true;
            await _urlRecordRepository.UpdateAsync(former);
        }
        else
        {
            await _urlRecordRepository.InsertAsync(new UrlRecord
            {
                EntityId = entity.Id,
                EntityName = entityName,
                Slug = slug,
                LanguageId = languageId,
                IsActive = true
            });
        }

        if (active != null)
        {
            active.IsActive = false;
            await _urlRecordRepository.UpdateAsync(active);
        }
    }

    #endregion

    #region Slug building and validation

    /// <summary>
    /// A slug from a name: lower case, words joined by '-', only letters and digits of the Latin alphabet
    /// (accents removed when convertNonWesternChars; other letters kept when allowUnicodeCharsInUrls).
    /// </summary>
    public virtual Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Task.FromResult(string.Empty);

        var text = name.Trim().ToLowerInvariant();
        if (convertNonWesternChars)
            text = RemoveAccents(text);

        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                builder.Append(c);
            else if (char.IsWhiteSpace(c) || c is '-' or '.' or ',' or '/' or '\\' or '+' or ':' or ';')
                builder.Append('-');
            else if (allowUnicodeCharsInUrls && char.IsLetterOrDigit(c))
                builder.Append(c);
        }

        var slug = builder.ToString();
        while (slug.Contains("--"))
            slug = slug.Replace("--", "-");
        return Task.FromResult(slug.Trim('-'));
    }

    public virtual Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
    {
        ArgumentNullException.ThrowIfNull(entity);
        return ValidateSeNameAsync(entity.Id, entity.GetType().Name, seName, name, ensureNotEmpty);
    }

    /// <summary>
    /// A valid slug for the entity: built from seName (or the name when seName is empty), at most 400 characters,
    /// the entity id when it would be empty and ensureNotEmpty, and made unique ("-2", "-3", …) against the slugs
    /// of other entities and the reserved slugs.
    /// </summary>
    public virtual async Task<string> ValidateSeNameAsync(int entityId, string entityName, string seName, string name, bool ensureNotEmpty)
    {
        if (string.IsNullOrWhiteSpace(seName) && !string.IsNullOrWhiteSpace(name))
            seName = name;

        seName = await GetSeNameAsync(seName, _seoSettings.ConvertNonWesternChars, _seoSettings.AllowUnicodeCharsInUrls);
        if (seName.Length > SlugMaxLength)
            seName = seName[..SlugMaxLength].TrimEnd('-');

        if (string.IsNullOrEmpty(seName))
        {
            if (!ensureNotEmpty)
                return seName;
            seName = entityId.ToString(CultureInfo.InvariantCulture);
        }

        var candidate = seName;
        for (var i = 2; ; i++)
        {
            var record = await GetBySlugAsync(candidate);
            var takenByOther = record != null && !(record.EntityId == entityId && string.Equals(record.EntityName, entityName, StringComparison.OrdinalIgnoreCase));
            var reserved = _seoSettings.ReservedUrlRecordSlugs?.Contains(candidate, StringComparer.OrdinalIgnoreCase) ?? false;
            if (!takenByOther && !reserved)
                return candidate;

            var suffix = "-" + i.ToString(CultureInfo.InvariantCulture);
            candidate = (seName.Length + suffix.Length > SlugMaxLength ? seName[..(SlugMaxLength - suffix.Length)] : seName) + suffix;
        }
    }

    /// <summary>Latin letters without their accents (é → e, ß → ss, æ → ae, ø → o, …).</summary>
    protected static string RemoveAccents(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            builder.Append(c switch
            {
                'ß' => "ss",
                'æ' => "ae",
                'œ' => "oe",
                'ø' => "o",
                'đ' => "d",
                'ð' => "d",
                'ł' => "l",
                'þ' => "th",
                'ı' => "i",
                _ => c.ToString()
            });
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    #endregion
}
