// Stand-in of nopCommerce's measure service (Nop.Services.Directory): only the members the plug-in calls.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

/// <summary>Units of weight and of length.</summary>
public interface IMeasureService
{
    Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);

    Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);

    Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);

    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
}

public class MeasureService : IMeasureService
{
    protected readonly IRepository<MeasureDimension> _measureDimensionRepository;
    protected readonly IRepository<MeasureWeight> _measureWeightRepository;

    public MeasureService(IRepository<MeasureDimension> measureDimensionRepository, IRepository<MeasureWeight> measureWeightRepository)
    {
        _measureDimensionRepository = measureDimensionRepository;
        _measureWeightRepository = measureWeightRepository;
    }

    public virtual Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) =>
        _measureDimensionRepository.GetByIdAsync(measureDimensionId);

    /// <summary>The dimension with this system keyword (case-insensitive).</summary>
    public virtual async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return null;
        var keyword = systemKeyword.ToLowerInvariant();
        // Rows come back in no set order here; nopCommerce returns the first match in display
        // order.
        return await _measureDimensionRepository.Table.FirstOrDefaultAsync(md => md.SystemKeyword.ToLower() == keyword);
    }

    public virtual Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) =>
        _measureWeightRepository.GetByIdAsync(measureWeightId);

    /// <summary>The weight with this system keyword (case-insensitive).</summary>
    public virtual async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return null;
        var keyword = systemKeyword.ToLowerInvariant();
        // As with dimensions, there is no set order here, unlike nopCommerce's display-order scan.
        return await _measureWeightRepository.Table.FirstOrDefaultAsync(mw => mw.SystemKeyword.ToLower() == keyword);
    }
}
