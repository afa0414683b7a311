using System.Globalization;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Represents the money helper
/// </summary>
public static class MoneyHelper
{
    #region Methods

    /// <summary>
    /// Rounds a monetary value using accounting rounding
    /// </summary>
    /// <param name="amount">Monetary value</param>
    /// <returns>Rounded monetary value</returns>
    public static decimal Round(decimal amount)
    {
        return Math.Round(amount, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Parses a monetary value
    /// </summary>
    /// <param name="value">Monetary text</param>
    /// <returns>Monetary value; null when it is missing or invalid</returns>
    public static decimal? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
    }

    /// <summary>
    /// Converts a monetary value into the store's primary currency
    /// </summary>
    /// <param name="amount">Monetary value in the lead currency</param>
    /// <param name="rate">Multiplier applied to the amount in order to obtain the primary currency value; for example, the amount multiplied by GBP per EUR</param>
    /// <returns>Monetary value in primary currency</returns>
    public static decimal ToPrimary(decimal amount, decimal rate)
    {
        return Round(rate == decimal.Zero ? amount : amount * rate);
    }

    /// <summary>
    /// Formats a monetary value with its currency
    /// </summary>
    /// <param name="amount">Monetary value</param>
    /// <param name="currencyCode">Currency code</param>
    /// <returns>Formatted monetary value</returns>
    public static string Format(decimal amount, string currencyCode)
    {
        return $"{amount.ToString(SquarespaceMigrationDefaults.MoneyFormat, CultureInfo.InvariantCulture)} {currencyCode}".Trim();
    }

    #endregion
}
