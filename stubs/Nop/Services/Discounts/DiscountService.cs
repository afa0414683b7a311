// Stand-in of nopCommerce's discount service (Nop.Services.Discounts): only the members the plug-in calls.
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Discounts;

/// <summary>Discounts and their usage history.</summary>
public interface IDiscountService
{
    Task<Discount> GetDiscountByIdAsync(int discountId);

    Task<IList<Discount>> GetAllDiscountsAsync(string couponCode = null, bool showHidden = false, bool? isActive = true);

    Task InsertDiscountAsync(Discount discount);

    Task UpdateDiscountAsync(Discount discount);

    Task DeleteDiscountAsync(Discount discount);

    Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
}

public class DiscountService : IDiscountService
{
    protected readonly IRepository<Discount> _discountRepository;
    protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
    protected readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;

    public DiscountService(IRepository<Discount> discountRepository,
        IRepository<DiscountProductMapping> discountProductMappingRepository,
        IRepository<DiscountUsageHistory> discountUsageHistoryRepository)
    {
        _discountRepository = discountRepository;
        _discountProductMappingRepository = discountProductMappingRepository;
        _discountUsageHistoryRepository = discountUsageHistoryRepository;
    }

    public virtual Task<Discount> GetDiscountByIdAsync(int discountId) => _discountRepository.GetByIdAsync(discountId);

    /// <summary>
    /// The discounts with this coupon code (case-insensitive) when one is given; without showHidden only those
    /// whose dates hold now; with isActive only those with that flag.
    /// </summary>
    public virtual async Task<IList<Discount>> GetAllDiscountsAsync(string couponCode = null, bool showHidden = false, bool? isActive = true)
    {
        var query = _discountRepository.Table;
        if (!string.IsNullOrWhiteSpace(couponCode))
        {
            var code = couponCode.Trim().ToLower();
            // This stub trims the code and ignores case; nopCommerce puts the code into the query
            // unchanged with a plain equality test.
            query = query.Where(d => d.CouponCode.ToLower() == code);
        }

        if (!showHidden)
        {
            var now = DateTime.UtcNow;
            query = query.Where(d => (d.StartDateUtc == null || d.StartDateUtc <= now) && (d.EndDateUtc == null || d.EndDateUtc >= now));
        }

        if (isActive.HasValue)
            query = query.Where(d => d.IsActive == isActive.Value);

        return await query.OrderBy(d => d.Name).ThenBy(d => d.Id).ToListAsync();
    }

    public virtual Task InsertDiscountAsync(Discount discount) => _discountRepository.InsertAsync(discount);

    public virtual Task UpdateDiscountAsync(Discount discount) => _discountRepository.UpdateAsync(discount);

    /// <summary>Deletes the discount and, with it, its product links.</summary>
    public virtual async Task DeleteDiscountAsync(Discount discount)
    {
        ArgumentNullException.ThrowIfNull(discount);
        await _discountProductMappingRepository.DeleteAsync(m => m.DiscountId == discount.Id);
        await _discountRepository.DeleteAsync(discount);
    }

    /// <summary>A page of the usage history, newest first, of the discount and/or order when given.</summary>
    public virtual async Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _discountUsageHistoryRepository.Table;
        if (discountId > 0)
            query = query.Where(h => h.DiscountId == discountId.Value);
        if (orderId > 0)
            query = query.Where(h => h.OrderId == orderId.Value);
        // nopCommerce leaves out rows whose order is marked deleted; this stub keeps rows of all
        // orders.
        return await query.OrderByDescending(h => h.CreatedOnUtc).ThenByDescending(h => h.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory) =>
        _discountUsageHistoryRepository.InsertAsync(discountUsageHistory);
}
