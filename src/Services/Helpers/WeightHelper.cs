using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Represents the weight helper
/// </summary>
public class WeightHelper
{
    #region Constants

    /// <summary>
    /// Unit to kilograms conversion factors
    /// </summary>
    private static readonly Dictionary<string, decimal> _kilogramsPerUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = 1M,
        ["kilogram"] = 1M,
        ["kilograms"] = 1M,
        ["g"] = 0.001M,
        ["gram"] = 0.001M,
        ["grams"] = 0.001M,
        ["lb"] = 0.45359237M,
        ["lbs"] = 0.45359237M,
        ["pound"] = 0.45359237M,
        ["pounds"] = 0.45359237M,
        ["oz"] = 0.028349523125M,
        ["ounce"] = 0.028349523125M,
        ["ounces"] = 0.028349523125M
    };

    /// <summary>
    /// System keyword to kilograms conversion factors
    /// </summary>
    private static readonly Dictionary<string, decimal> _kilogramsPerSystemKeyword = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kilograms"] = 1M,
        ["kilogram"] = 1M,
        ["grams"] = 0.001M,
        ["gram"] = 0.001M,
        ["g"] = 0.001M,
        ["lb"] = 0.45359237M,
        ["lbs"] = 0.45359237M,
        ["ounce"] = 0.028349523125M,
        ["ounces"] = 0.028349523125M
    };

    #endregion

    #region Fields

    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;
    private decimal? _kilogramsPerBaseUnit;
    private bool _kilogramsPerBaseUnitCached;

    #endregion

    #region Ctor

    public WeightHelper(IMeasureService measureService,
        MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the number of kilograms that one base weight unit equals
    /// </summary>
    /// <returns>Kilograms per base unit; null when it can not be determined</returns>
    protected async Task<decimal?> GetKilogramsPerBaseUnitAsync()
    {
        if (_kilogramsPerBaseUnitCached)
            return _kilogramsPerBaseUnit;
        _kilogramsPerBaseUnitCached = true;
        var baseWeight = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
        var systemKeyword = baseWeight?.SystemKeyword;

        if (baseWeight != null && !string.IsNullOrEmpty(systemKeyword) && _kilogramsPerSystemKeyword.TryGetValue(systemKeyword, out var ratio))
        {
            _kilogramsPerBaseUnit = ratio;
            return ratio;
        }

        var kilogram = await _measureService.GetMeasureWeightBySystemKeywordAsync(SquarespaceMigrationDefaults.MeasureKilogramSystemKeyword);
        if (kilogram != null && kilogram.Ratio > 0)
            _kilogramsPerBaseUnit = kilogram.Ratio;
        return _kilogramsPerBaseUnit;
    }

    /// <summary>
    /// Converts a weight from its Squarespace unit into the store's base weight unit
    /// </summary>
    /// <param name="value">Weight</param>
    /// <param name="unit">Squarespace weight unit, such as lb, oz, kg or g</param>
    /// <returns>Weight in the base weight unit and a flag indicating whether the conversion applied</returns>
    public virtual async Task<(decimal Value, bool WasConverted)> ToBaseWeightAsync(decimal value, string unit)
    {
        if (value == 0)
            return (0, true);
        if (string.IsNullOrEmpty(unit) || !_kilogramsPerUnit.TryGetValue(unit, out var kilogramsPerUnit))
            return (MoneyHelper.Round(value), false);
        var kilogramsPerBaseUnit = await GetKilogramsPerBaseUnitAsync();
        if (!kilogramsPerBaseUnit.HasValue || kilogramsPerBaseUnit.Value <= 0)
            return (MoneyHelper.Round(value), false);
        return (MoneyHelper.Round(value * kilogramsPerUnit / kilogramsPerBaseUnit.Value), true);
    }

    #endregion
}
