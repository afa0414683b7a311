// Stands in for nopCommerce's topic domain types (Nop.Core.Domain.Topics).
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Topics;

/// <summary>A topic (a content page).</summary>
public partial class Topic : BaseEntity, ILocalizedEntity, ISlugSupported, IStoreMappingSupported, IAclSupported
{
    public string SystemName { get; set; }
    public bool IncludeInSitemap { get; set; }
    public int DisplayOrder { get; set; }
    public bool AccessibleWhenStoreClosed { get; set; }
    /// <summary>
    /// No Password property goes with IsPasswordProtected here, unlike nopCommerce's Topic, which
    /// stores the password on the entity.
    /// </summary>
    public bool IsPasswordProtected { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public bool Published { get; set; }
    public int TopicTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime? AvailableStartDateTimeUtc { get; set; }
    public DateTime? AvailableEndDateTimeUtc { get; set; }
}

/// <summary>A topic template.</summary>
public partial class TopicTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}
