/*
 * Builds nopCommerce Address entities from Squarespace address JSON and compares addresses field
 * by field. BuildAsync reads the JSON fields, resolves the country through GetCountryAsync, and
 * then resolves the state through GetStateAsync using that country's id. Both lookups keep
 * per-instance dictionary caches, so one helper reused across many records queries each country
 * code or country's state list only once. AddressesEqual is static and shares no state with the
 * rest.
 */
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

public class AddressHelper
{
    protected readonly ICountryService _countryService;
    protected readonly IStateProvinceService _stateProvinceService;
    /// <summary>
    /// Keyed by the trimmed code and matched case-insensitively. A lookup that finds no country
    /// stores null too, so an unknown code is not queried again.
    /// </summary>
    private readonly Dictionary<string, Country> _countries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each country's full state list, loaded with the hidden flag set to true, so that later
    /// matches are done in memory.
    /// </summary>
    private readonly Dictionary<int, IList<StateProvince>> _statesByCountry = new();

    public AddressHelper(ICountryService countryService, IStateProvinceService stateProvinceService)
    {
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
    }

    public virtual async Task<Country> GetCountryAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();
        if (_countries.TryGetValue(code, out var cached))
            return cached;

        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(code);
        _countries[code] = country;
        return country;
    }

    public virtual async Task<StateProvince> GetStateAsync(int countryId, string code, string name)
    {
        if (countryId == 0 || (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)))
            return null;

        if (!_statesByCountry.TryGetValue(countryId, out var states))
        {
            states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, 0, true);
            _statesByCountry[countryId] = states;
        }

        var abbreviation = code?.Trim();
        // Keeps only the text after the last hyphen, so "US-CA" gives "CA": LastIndexOf('-') is 2,
        // and the slice starts at index 3.
        if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Contains('-'))
            abbreviation = abbreviation[(abbreviation.LastIndexOf('-') + 1)..];

        // An abbreviation match wins over a name match. The name match compares against the
        // trimmed name and ignores case.
        return states.FirstOrDefault(state => !string.IsNullOrEmpty(abbreviation) &&
                                              string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase))
            ?? states.FirstOrDefault(state => !string.IsNullOrWhiteSpace(name) &&
                                              string.Equals(state.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public virtual async Task<Address> BuildAsync(JsonElement address, string email, string fallbackName, Func<string, string, Task> warn)
    {
        var countryCode = SquarespaceJson.StrAny(address, "countryCode", "country")?.Trim();
        // Any code that is not exactly two characters, such as "USA", becomes null. Such a code is
        // never looked up and raises no warning.
        if (countryCode?.Length != 2)
            countryCode = null;

        var country = await GetCountryAsync(countryCode);
        // A warning is raised only when a two-letter code was given and no store country matched
        // it.
        if (country is null && !string.IsNullOrEmpty(countryCode) && warn is not null)
            await warn("Unmapped country: " + countryCode, $"Country code '{countryCode}' was not found in this nopCommerce store.");

        var stateText = SquarespaceJson.StrAny(address, "stateCode", "state", "region");
        // The same text is passed as both code and name, so "CA" matches by abbreviation and
        // "California" falls through to the name match. Without a country, no state is set.
        var state = country is null ? null : await GetStateAsync(country.Id, stateText, stateText);

        var firstName = SquarespaceJson.Str(address, "firstName");
        var lastName = SquarespaceJson.Str(address, "lastName");
        // The split is used only when both name fields are blank. The JSON "name" field is tried
        // first, then fallbackName.
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            (firstName, lastName) = NameHelper.Split(NameHelper.FirstNotEmpty(SquarespaceJson.Str(address, "name"), fallbackName));

        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(firstName), 1000),
            LastName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(lastName), 1000),
            Email = email,
            Company = SquarespaceJson.Str(address, "company"),
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            County = null,
            City = SquarespaceJson.Str(address, "city"),
            Address1 = SquarespaceJson.Str(address, "address1"),
            Address2 = SquarespaceJson.Str(address, "address2"),
            ZipPostalCode = SquarespaceJson.StrAny(address, "postalCode", "zipCode"),
            PhoneNumber = SquarespaceJson.Str(address, "phone"),
            FaxNumber = null,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Text fields are trimmed and compared case-insensitively, and null counts as equal to empty.
    /// Email, county, fax and creation time are ignored, and a null on either side gives false.
    /// </summary>
    public static bool AddressesEqual(Address first, Address second)
    {
        bool same(string a, string b)
            => string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        return first is not null && second is not null &&
               same(first.FirstName, second.FirstName) &&
               same(first.LastName, second.LastName) &&
               same(first.Company, second.Company) &&
               same(first.Address1, second.Address1) &&
               same(first.Address2, second.Address2) &&
               same(first.City, second.City) &&
               first.CountryId == second.CountryId &&
               first.StateProvinceId == second.StateProvinceId &&
               same(first.ZipPostalCode, second.ZipPostalCode) &&
               same(first.PhoneNumber, second.PhoneNumber);
    }
}
