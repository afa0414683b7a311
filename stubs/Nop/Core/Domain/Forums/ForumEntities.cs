// Stands in for nopCommerce's forum domain types (Nop.Core.Domain.Forums).
namespace Nop.Core.Domain.Forums;

/// <summary>A forum.</summary>
public partial class Forum : BaseEntity
{
    public int NumTopics { get; set; }
    public int NumPosts { get; set; }
    public int LastTopicId { get; set; }
    public int LastPostId { get; set; }
    public int LastPostCustomerId { get; set; }
    public DateTime? LastPostTime { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A topic of a forum.</summary>
public partial class ForumTopic : BaseEntity
{
}

/// <summary>A post of a forum topic.</summary>
public partial class ForumPost : BaseEntity
{
}

/// <summary>A customer's subscription to a forum or topic.</summary>
public partial class ForumSubscription : BaseEntity
{
}

/// <summary>A private message between customers.</summary>
public partial class PrivateMessage : BaseEntity
{
}
