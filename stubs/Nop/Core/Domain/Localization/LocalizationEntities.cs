// Stands in for nopCommerce's localization domain types (Nop.Core.Domain.Localization).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Localization;

/// <summary>An entity whose properties may have localized values.</summary>
public partial interface ILocalizedEntity
{
}

/// <summary>A language.</summary>
public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A resource text of a language.</summary>
public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

/// <summary>A localized value of an entity's property.</summary>
public partial class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }
    public string LocaleKeyGroup { get; set; }
}

/// <summary>Localization settings.</summary>
public partial class LocalizationSettings : ISettings
{
    public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
}
