// Stand-in of nopCommerce's newsletter subscription service (Nop.Services.Messages): subscriptions in the
// NewsLetterSubscription table.
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

/// <summary>Reads and writes newsletter subscriptions.</summary>
public interface INewsLetterSubscriptionService
{
    /// <summary>The subscriptions of an e-mail address (case-insensitive), in a store and of a type when given (0: any).</summary>
    Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int? subscriptionTypeId = null);

    Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvent = true);
}

/// <summary>Newsletter subscription service over the NewsLetterSubscription table.</summary>
public class NewsLetterSubscriptionService : INewsLetterSubscriptionService
{
    protected readonly IRepository<NewsLetterSubscription> _subscriptionRepository;

    public NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository)
    {
        _subscriptionRepository = subscriptionRepository;
    }

    public virtual async Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int? subscriptionTypeId = null)
    {
        if (string.IsNullOrWhiteSpace(email))
            return new List<NewsLetterSubscription>();

        var text = email.Trim().ToLowerInvariant();

        return await _subscriptionRepository.Table
            .Where(subscription => subscription.Email.ToLower() == text
                && (storeId == 0 || subscription.StoreId == storeId)
                && (subscriptionTypeId == null || subscriptionTypeId == 0 || subscription.TypeId == subscriptionTypeId))
            .OrderBy(subscription => subscription.Id)
            .ToListAsync();
    }

    /// <summary>
    /// publishSubscriptionEvent is ignored here. nopCommerce publishes a subscription event for an
    /// active subscription when it is true, and it throws on an invalid e-mail address, which this
    /// stub only trims.
    /// </summary>
    public virtual async Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvent = true)
    {
        ArgumentNullException.ThrowIfNull(newsLetterSubscription);

        newsLetterSubscription.Email = newsLetterSubscription.Email?.Trim();
        if (newsLetterSubscription.NewsLetterSubscriptionGuid == Guid.Empty)
            newsLetterSubscription.NewsLetterSubscriptionGuid = Guid.NewGuid();

        await _subscriptionRepository.InsertAsync(newsLetterSubscription);
    }
}
