// Stands in for nopCommerce's news domain types (Nop.Core.Domain.News).
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.News;

/// <summary>A news item.</summary>
public partial class NewsItem : BaseEntity, ISlugSupported
{
}
