using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Converts product dimensions from the unit stated on the Squarespace
/// product onto nopCommerce's configured base dimension unit.
/// Converting by meters/base-meters is the identity when the unit already
/// matches the base dimension, so only cross-unit values are rescaled.
/// </summary>
public class DimensionHelper
{
    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;
    private decimal? _metersPerBaseUnit;
    private bool _metersPerBaseUnitCached;

    public DimensionHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    protected async Task<decimal?> GetMetersPerBaseUnitAsync()
    {
        if (_metersPerBaseUnitCached)
            return _metersPerBaseUnit;

        _metersPerBaseUnitCached = true;

        var baseDimension = await _measureService.GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId);
        if (baseDimension is not null && !string.IsNullOrEmpty(baseDimension.SystemKeyword)
            && _dimensionMetersByKeyword.TryGetValue(baseDimension.SystemKeyword, out var fromKeyword))
        {
            _metersPerBaseUnit = fromKeyword;

            return fromKeyword;
        }

        //last resort: the "inches" dimension's own ratio (inches per base unit)
        var inch = await _measureService.GetMeasureDimensionBySystemKeywordAsync("inches");
        if (inch is not null && inch.Ratio > 0)
            _metersPerBaseUnit = inch.Ratio * 0.0254m;

        return _metersPerBaseUnit;
    }

    /// <summary>
    /// Converts a value stated in <paramref name="unit" /> onto the configured
    /// base dimension. Returns the value unchanged (rounded) — with
    /// <c>converted = false</c> — when the unit is unknown or no usable base
    /// dimension is configured; an unknown measure is never guessed or zeroed.
    /// </summary>
    public virtual async Task<(decimal Value, bool Converted)> ToBaseDimensionAsync(decimal value, string unit)
    {
        if (value == 0)
            return (0, true);

        if (string.IsNullOrEmpty(unit) || !_metersPerUnit.TryGetValue(unit, out var metersPerUnit))
            return (MoneyHelper.Round(value), false);

        var metersPerBaseUnit = await GetMetersPerBaseUnitAsync();
        if (!metersPerBaseUnit.HasValue || metersPerBaseUnit.Value <= 0)
            return (MoneyHelper.Round(value), false);

        return (MoneyHelper.Round(value * metersPerUnit / metersPerBaseUnit.Value), true);
    }

    /// <summary>Meters per one unit, keyed by the Squarespace dimension unit codes.</summary>
    private static readonly Dictionary<string, decimal> _metersPerUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        ["met"] = 1m,
        ["m"] = 1m,
        ["cm"] = 0.01m,
        ["c"] = 0.01m,
        ["mm"] = 0.001m,
        ["in"] = 0.0254m,
        ["inch"] = 0.0254m,
        ["i"] = 0.0254m,
        ["ft"] = 0.3048m,
        ["f"] = 0.3048m,
        ["yd"] = 0.9144m,
    };

    /// <summary>
    /// Meters per one base unit, keyed by the system keyword of the stored
    /// base dimension.
    /// </summary>
    private static readonly Dictionary<string, decimal> _dimensionMetersByKeyword = new(StringComparer.OrdinalIgnoreCase)
    {
        ["meter(s)"] = 1m,
        ["meter"] = 1m,
        ["centimetre(s)"] = 0.01m,
        ["centimetre"] = 0.01m,
        ["millimetre(s)"] = 0.001m,
        ["millimetre"] = 0.001m,
        ["inches"] = 0.0254m,
        ["inch"] = 0.0254m,
        ["feet"] = 0.3048m,
        ["yard"] = 0.9144m,
    };
}
