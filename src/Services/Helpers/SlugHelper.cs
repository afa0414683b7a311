using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Represents the slug helper
/// </summary>
public class SlugHelper
{
	#region Fields

	protected readonly IUrlRecordService _urlRecordService;
	protected readonly SeoSettings _seoSettings;

	#endregion

	#region Ctor

	public SlugHelper(IUrlRecordService urlRecordService, SeoSettings seoSettings)
	{
		_urlRecordService = urlRecordService;
		_seoSettings = seoSettings;
	}

    #endregion

    #region Methods

    /// <summary>
    /// Ensures an entity uses the given slug
    /// </summary>
    /// <typeparam name="T">Entity type</typeparam>
    /// <param name="entity">Entity</param>
    /// <param name="handle">Slug</param>
    /// <param name="name">Name used when the slug is missing or invalid</param>
    /// <param name="languageId">Language identifier</param>
    /// <returns>Slug actually assigned</returns>
    public virtual async Task<string> EnsureSlugAsync<T>(T entity, string handle, string name, int languageId = 0) where T : BaseEntity, ISlugSupported
    {
        handle = DecodeSlug(handle);
        var value = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(handle) ? name : handle.Trim(), SquarespaceMigrationDefaults.NewSlugMaxLength);
        var slug = await _urlRecordService.ValidateSeNameAsync(entity, value, name, true);
        await _urlRecordService.SaveSlugAsync(entity, slug, languageId);
        if (languageId != 0 || string.IsNullOrWhiteSpace(handle))
            return slug;
        var original = handle.Trim().ToLowerInvariant();
        if (string.Equals(slug, original, StringComparison.OrdinalIgnoreCase) || original.Length > 400 || (_seoSettings.ReservedUrlRecordSlugs?.Contains(original, StringComparer.OrdinalIgnoreCase) ?? false))
            return slug;
        if (await _urlRecordService.GetBySlugAsync(original) == null)
            await _urlRecordService.InsertUrlRecordAsync(new UrlRecord
            {
                EntityId = entity.Id,
                EntityName = typeof(T).Name,
                Slug = original,
                LanguageId = 0,
                IsActive = false
            });
        return slug;
    }

    /// <summary>
    /// Translates a name into a slug
    /// </summary>
    /// <param name="name">Name</param>
    /// <returns>Slug</returns>
    public virtual async Task<string> ToSlugAsync(string name)
    {
        var value = await _urlRecordService.GetSeNameAsync(name ?? string.Empty, true, false);
        return string.IsNullOrEmpty(value) ? TextHash(name) : value;
    }
    /// <summary>
    /// Computes a short, lowercase hash of a text
    /// </summary>
    /// <param name="text">Text</param>
    /// <returns>Lowercase hash</returns>
    protected static string TextHash(string text)
    {
        return SquarespaceKey.Hash(text)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Decodes a Squarespace (percent-encoded) URL handle into its actual characters, so accented handles become real slugs
    /// </summary>
    /// <param name="slug">URL handle</param>
    /// <returns>Decoded handle</returns>
    public static string DecodeSlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug) || !slug.Contains('%'))
            return slug;
        try
        {
            return Uri.UnescapeDataString(slug);
        }
        catch (UriFormatException)
        {
            return slug;
        }
    }


	#endregion
}
