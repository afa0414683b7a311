// Stand-in of nopCommerce's language service (Nop.Services.Localization): languages in the Language table.
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>Reads languages.</summary>
public interface ILanguageService
{
    /// <summary>
    /// The languages by display order; unpublished ones only when <paramref name="showHidden"/> (languages aren't limited to
    /// stores here, so every store has them all).
    /// </summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

/// <summary>Language service over the Language table.</summary>
public class LanguageService : ILanguageService
{
    protected readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        await _languageRepository.Table
            .Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder)
            .ThenBy(language => language.Id)
            .ToListAsync();
}
