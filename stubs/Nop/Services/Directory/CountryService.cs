// Stand-in of nopCommerce's country and state/province services (Nop.Services.Directory): only the members the plug-in calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>Countries.</summary>
public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public class CountryService : ICountryService
{
    protected readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    /// <summary>The country with this two-letter ISO code (case-insensitive).</summary>
    public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
            return null;
        var code = twoLetterIsoCode.Trim().ToLowerInvariant();
        return await _countryRepository.Table.FirstOrDefaultAsync(c => c.TwoLetterIsoCode.ToLower() == code);
    }
}

/// <summary>States and provinces.</summary>
public interface IStateProvinceService
{
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
}

public class StateProvinceService : IStateProvinceService
{
    protected readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    /// <summary>The country's states by name; published ones only unless showHidden.</summary>
    public virtual async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false)
    {
        var query = _stateProvinceRepository.Table.Where(sp => sp.CountryId == countryId);
        if (!showHidden)
            query = query.Where(sp => sp.Published);
        // States are ordered by name only here, and languageId is ignored. nopCommerce orders by
        // display order first and, when languageId is above zero, then by each state's localized
        // name.
        return await query.OrderBy(sp => sp.Name).ThenBy(sp => sp.Id).ToListAsync();
    }
}
