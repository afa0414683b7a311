// Stand-in of nopCommerce's currency service (Nop.Services.Directory): only the members the plug-in calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>Currencies and conversion into the primary store currency.</summary>
public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    Task InsertCurrencyAsync(Currency currency);

    Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
}

public class CurrencyService : ICurrencyService
{
    protected readonly IRepository<Currency> _currencyRepository;
    protected readonly CurrencySettings _currencySettings;

    public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
    {
        _currencyRepository = currencyRepository;
        _currencySettings = currencySettings;
    }

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

    /// <summary>The currency with this ISO code (case-insensitive).</summary>
    public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return null;
        var code = currencyCode.Trim().ToLowerInvariant();
        return await _currencyRepository.Table
            .Where(c => c.CurrencyCode.ToLower() == code)
            .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id)
            .FirstOrDefaultAsync();
    }

    public virtual Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);

    /// <summary>
    /// An amount in the source currency stated in the primary store currency: rates are stated against a common
    /// base, so the amount is divided by the source's rate and multiplied by the primary currency's rate.
    /// </summary>
    public virtual async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency)
    {
        ArgumentNullException.ThrowIfNull(sourceCurrency);
        var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new InvalidOperationException("The primary store currency can't be loaded.");
        if (sourceCurrency.Id == primary.Id)
            return amount;
        if (sourceCurrency.Rate == decimal.Zero)
            throw new InvalidOperationException($"Exchange rate of currency '{sourceCurrency.CurrencyCode}' is not set.");
        return amount / sourceCurrency.Rate * primary.Rate;
    }
}
