// Stands in for nopCommerce's directory domain types (Nop.Core.Domain.Directory).
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;

namespace Nop.Core.Domain.Directory;

#region Entities

/// <summary>A country.</summary>
public partial class Country : BaseEntity, ILocalizedEntity
{
    /// <summary>
    /// Country here has no SubjectToVat or LimitedToStores property, both of which nopCommerce's
    /// Country has.
    /// </summary>
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public int NumericIsoCode { get; set; }
    public bool AllowsBilling { get; set; }
    public bool AllowsShipping { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A state or province of a country.</summary>
public partial class StateProvince : BaseEntity, ILocalizedEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A currency.</summary>
public partial class Currency : BaseEntity, ILocalizedEntity
{
    /// <summary>
    /// Currency here has no LimitedToStores property and does not implement IStoreMappingSupported,
    /// unlike nopCommerce's Currency.
    /// </summary>
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public string DisplayLocale { get; set; }
    public string CustomFormatting { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int RoundingTypeId { get; set; }

    public RoundingType RoundingType
    {
        get => (RoundingType)RoundingTypeId;
        set => RoundingTypeId = (int)value;
    }
}

/// <summary>A unit of weight; <see cref="Ratio"/> is its size against the base weight.</summary>
public partial class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A unit of length; <see cref="Ratio"/> is its size against the base dimension.</summary>
public partial class MeasureDimension : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
    public int DisplayOrder { get; set; }
}

#endregion

#region Enums

public enum RoundingType
{
    Rounding001 = 0,
    Rounding005Up = 10,
    Rounding005Down = 20,
    Rounding01Up = 30,
    Rounding01Down = 40,
    Rounding05 = 50,
    Rounding1 = 60,
    Rounding1Up = 70
}

#endregion

#region Settings

/// <summary>Currency settings.</summary>
public partial class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
    public int PrimaryExchangeRateCurrencyId { get; set; }
}

/// <summary>Measure settings.</summary>
public partial class MeasureSettings : ISettings
{
    public int BaseDimensionId { get; set; }
    public int BaseWeightId { get; set; }
}

#endregion
