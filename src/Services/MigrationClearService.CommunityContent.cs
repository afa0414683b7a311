/*
 * Clears community content and related settings. ClearCommunityContentAsync deletes blog, news,
 * forum and private-message rows along with their traces, detaches customers from vendors and
 * removes forum post counts. It also deletes the traces of topics and menus, but not the topics
 * and menus themselves. ClearCategoryParentAsync resets the stored parent category id in every
 * store, and ClearVendorAsync zeroes customer vendor links.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Forums;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Topics;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    private async Task ClearCategoryParentAsync()
    {
        // Builds the stored setting name from the settings type and property, so it matches the
        // name the setting service saves.
        string key = _settingService.GetSettingKey<SquarespaceMigrationSettings, int>(
            new SquarespaceMigrationSettings(), s => s.CategoriesParentCategoryId);
        IList<Setting> settings = await _settingService.GetAllSettingsAsync();
        // Matches the name ignoring case, and skips settings whose value is empty.
        List<Setting> toReset = [.. settings.Where(setting =>
            setting.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase) &&
            setting.Value != string.Empty)];
        foreach (Setting setting in toReset)
            await _settingService.SetSettingAsync(key, 0, setting.StoreId, false);
        if (toReset.Count > 0)
            await _settingService.ClearCacheAsync();
    }

    private async Task ClearVendorAsync()
    {
        // Customers are loaded and updated one at a time through the customer service rather than
        // in bulk.
        List<Customer> customers = await _dataProvider.GetTable<Customer>()
            .Where(customer => customer.VendorId > 0).ToListAsync();
        foreach (Customer customer in customers)
        {
            customer.VendorId = 0;
            await _customerService.UpdateCustomerAsync(customer);
        }
    }

    private async Task ClearCommunityContentAsync(MigrationContext context)
    {
        await DeleteWhereAsync<BlogPost>(context, nameof(BlogPost), null, null, null);
        await DeleteTracesAsync<BlogPost>(context, false);

        await DeleteWhereAsync<NewsItem>(context, nameof(NewsItem), null, null, null);
        await DeleteTracesAsync<NewsItem>(context, false);

        await DeleteWhereAsync<ForumTopic>(context, nameof(ForumTopic), null, null, null);
        await DeleteWhereAsync<ForumPost>(context, nameof(ForumPost), null, null, null);
        await DeleteWhereAsync<ForumSubscription>(context, nameof(ForumSubscription), null, null, null);
        await DeleteWhereAsync<PrivateMessage>(context, nameof(PrivateMessage), null, null, null);

        await TryAsync(context, nameof(Customer), () => ClearVendorAsync());

        string customerGroup = nameof(Customer);
        string postCountKey = NopCustomerDefaults.ForumPostCountAttribute;
        // Only the forum post count attribute of customers is removed. Other generic attributes
        // stay.
        await DeleteWhereAsync<GenericAttribute>(context, nameof(GenericAttribute),
            ga => ga.KeyGroup == customerGroup && ga.Key == postCountKey, null, null);

        // For topics, menus and menu items only the traces are deleted, not the rows themselves.
        await DeleteTracesAsync<Topic>(context, false);
        await DeleteTracesAsync<Menu>(context, false);
        await DeleteTracesAsync<MenuItem>(context, false);
    }
}
