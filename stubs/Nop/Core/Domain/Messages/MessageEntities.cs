// Stands in for nopCommerce's message domain types (Nop.Core.Domain.Messages).
namespace Nop.Core.Domain.Messages;

/// <summary>A newsletter subscription of an e-mail address in a store.</summary>
public partial class NewsLetterSubscription : BaseEntity
{
    public Guid NewsLetterSubscriptionGuid { get; set; }
    public string Email { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int TypeId { get; set; }
    public int LanguageId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A kind of newsletter a customer may subscribe to.</summary>
public partial class NewsLetterSubscriptionType : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>An e-mail waiting in the outbox.</summary>
public partial class QueuedEmail : BaseEntity
{
    public string To { get; set; }
    public string ToName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
