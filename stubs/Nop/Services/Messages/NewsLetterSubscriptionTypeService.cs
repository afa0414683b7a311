// Stand-in of nopCommerce's newsletter subscription type service (Nop.Services.Messages): the
// NewsLetterSubscriptionType table.
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

/// <summary>Reads newsletter subscription types.</summary>
public interface INewsLetterSubscriptionTypeService
{
    /// <summary>The subscription types by display order (types aren't limited to stores here, so every store has them all).</summary>
    Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0);
}

/// <summary>Newsletter subscription type service over the NewsLetterSubscriptionType table.</summary>
public class NewsLetterSubscriptionTypeService : INewsLetterSubscriptionTypeService
{
    protected readonly IRepository<NewsLetterSubscriptionType> _subscriptionTypeRepository;

    public NewsLetterSubscriptionTypeService(IRepository<NewsLetterSubscriptionType> subscriptionTypeRepository)
    {
        _subscriptionTypeRepository = subscriptionTypeRepository;
    }

    public virtual async Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0) =>
        await _subscriptionTypeRepository.Table
            .OrderBy(type => type.DisplayOrder)
            .ThenBy(type => type.Id)
            .ToListAsync();
}
