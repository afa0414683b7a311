// Stands in for nopCommerce's SEO domain types (Nop.Core.Domain.Seo).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Seo;

/// <summary>An entity that has URL records (slugs).</summary>
public partial interface ISlugSupported
{
}

/// <summary>A slug of an entity (by name and id) in a language.</summary>
public partial class UrlRecord : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public string Slug { get; set; }
    public bool IsActive { get; set; }
    public int LanguageId { get; set; }
}

/// <summary>SEO settings.</summary>
public partial class SeoSettings : ISettings
{
    public List<string> ReservedUrlRecordSlugs { get; set; } = new();
    public bool ConvertNonWesternChars { get; set; }
    public bool AllowUnicodeCharsInUrls { get; set; } = true;
}
