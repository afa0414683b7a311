// Stands in for nopCommerce's blog domain types (Nop.Core.Domain.Blogs).
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Blogs;

/// <summary>A blog post.</summary>
public partial class BlogPost : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public int LanguageId { get; set; }
    public bool IncludeInSitemap { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public string BodyOverview { get; set; }
    public bool AllowComments { get; set; }
    public string Tags { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A comment on a blog post.</summary>
public partial class BlogComment : BaseEntity
{
    public int CustomerId { get; set; }
    public string CommentText { get; set; }
    public bool IsApproved { get; set; }
    public int StoreId { get; set; }
    public int BlogPostId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
