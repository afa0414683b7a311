// Stand-in of nopCommerce's installation data: what a new store has (one store, English, a primary currency,
// customer roles, an admin customer, templates, the shipping and privacy topics, a few countries, measures).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Web.Host;

public static class HostSeeder
{
    public const string AdminEmail = "admin@yourstore.com";

    public static async Task SeedAsync(IServiceProvider services)
    {
        var stores = services.GetRequiredService<IRepository<Store>>();
        // Seeding happens only when the Store table is empty, so a restarted host keeps its data.
        // nopCommerce seeds once, from its installation page.
        if (stores.Table.Any())
            return;

        await stores.InsertAsync(new Store { Name = "Your store name", Url = "http://localhost/", DisplayOrder = 1 });
        var english = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 };
        await services.GetRequiredService<IRepository<Language>>().InsertAsync(english);
        // Only these five string resources are inserted. nopCommerce installs the full English
        // resource pack, so other resource names have no value here.
        foreach (var (name, value) in new[]
                 {
                     ("admin.common.all", "All"),
                     ("admin.fields.notassigned", "Not assigned"),
                     ("admin.configuration.settings.generalcommon.clearcache.success", "Cache has been cleared"),
                     ("admin.configuration.products.producteditorsettings.defaultwarehouse", "Default warehouse"),
                     ("admin.contentmanagement.topics.fields.topictemplate", "Topic template")
                 })
            await services.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(new LocaleStringResource
                { LanguageId = english.Id, ResourceName = name, ResourceValue = value });
        var currency = new Currency
        {
            Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true, DisplayOrder = 1,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(new Currency
        {
            Name = "Euro", CurrencyCode = "EUR", Rate = 0.9m, DisplayLocale = "de-DE", Published = true, DisplayOrder = 2,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        });

        var roles = services.GetRequiredService<IRepository<CustomerRole>>();
        foreach (var (name, systemName) in new[]
                 {
                     ("Administrators", NopCustomerDefaults.AdministratorsRoleName),
                     ("Forum Moderators", NopCustomerDefaults.ForumModeratorsRoleName),
                     ("Registered", NopCustomerDefaults.RegisteredRoleName),
                     ("Guests", NopCustomerDefaults.GuestsRoleName),
                     ("Vendors", NopCustomerDefaults.VendorsRoleName)
                 })
            await roles.InsertAsync(new CustomerRole { Name = name, SystemName = systemName, Active = true, IsSystemRole = true });

        // No password record is created for this customer. nopCommerce's installer stores the
        // password entered during installation.
        var admin = new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = AdminEmail, Username = AdminEmail, FirstName = "John", LastName = "Smith",
            Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow, RegisteredInStoreId = 1
        };
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(admin);
        var mappings = services.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>();
        foreach (var role in roles.Table.Where(r => r.SystemName == NopCustomerDefaults.AdministratorsRoleName || r.SystemName == NopCustomerDefaults.RegisteredRoleName).ToList())
            await mappings.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });

        await services.GetRequiredService<IRepository<ProductTemplate>>().InsertAsync(new ProductTemplate
            { Name = "Simple product", ViewPath = "ProductTemplate.Simple", DisplayOrder = 10 });
        await services.GetRequiredService<IRepository<ProductTemplate>>().InsertAsync(new ProductTemplate
            { Name = "Grouped product (with variants)", ViewPath = "ProductTemplate.Grouped", DisplayOrder = 100 });
        await services.GetRequiredService<IRepository<CategoryTemplate>>().InsertAsync(new CategoryTemplate
            { Name = "Products in Grid or Lines", ViewPath = "CategoryTemplate.ProductsInGridOrLines", DisplayOrder = 1 });
        var topicTemplate = new TopicTemplate { Name = "Default template", ViewPath = "TopicDetails", DisplayOrder = 1 };
        await services.GetRequiredService<IRepository<TopicTemplate>>().InsertAsync(topicTemplate);
        foreach (var (systemName, title, slug) in new[] { ("ShippingInfo", "Shipping & returns", "shipping-returns"), ("PrivacyInfo", "Privacy notice", "privacy-notice") })
        {
            var topic = new Topic
            {
                SystemName = systemName, Title = title, Body = $"<p>Put your {title.ToLowerInvariant()} information here.</p>",
                IncludeInSitemap = true, Published = true, TopicTemplateId = topicTemplate.Id
            };
            await services.GetRequiredService<IRepository<Topic>>().InsertAsync(topic);
            await services.GetRequiredService<IRepository<Nop.Core.Domain.Seo.UrlRecord>>().InsertAsync(new Nop.Core.Domain.Seo.UrlRecord
                { EntityId = topic.Id, EntityName = nameof(Topic), Slug = slug, IsActive = true });
        }

        // Only one newsletter subscription type is seeded here.
        await services.GetRequiredService<IRepository<NewsLetterSubscriptionType>>().InsertAsync(new NewsLetterSubscriptionType
            { Name = "Newsletter", DisplayOrder = 1 });

        var countries = services.GetRequiredService<IRepository<Country>>();
        var states = services.GetRequiredService<IRepository<StateProvince>>();
        var order = 0;
        foreach (var (name, two, three, number, stateList) in new[]
                 {
                     ("United States", "US", "USA", 840, new[] { ("Maine", "ME"), ("Massachusetts", "MA"), ("Virginia", "VA"), ("New York", "NY") }),
                     ("Canada", "CA", "CAN", 124, new[] { ("Ontario", "ON") }),
                     ("United Kingdom", "GB", "GBR", 826, Array.Empty<(string, string)>()),
                     ("Germany", "DE", "DEU", 276, Array.Empty<(string, string)>())
                 })
        {
            var country = new Country
            {
                Name = name, TwoLetterIsoCode = two, ThreeLetterIsoCode = three, NumericIsoCode = number,
                AllowsBilling = true, AllowsShipping = true, Published = true, DisplayOrder = ++order
            };
            await countries.InsertAsync(country);
            foreach (var (stateName, abbreviation) in stateList)
                await states.InsertAsync(new StateProvince { CountryId = country.Id, Name = stateName, Abbreviation = abbreviation, Published = true, DisplayOrder = 1 });
        }

        var weights = services.GetRequiredService<IRepository<MeasureWeight>>();
        foreach (var (name, keyword, ratio) in new[] { ("ounce(s)", "ounce", 16m), ("lb(s)", "lb", 1m), ("kg(s)", "kg", 0.45359237m), ("gram(s)", "grams", 453.59237m) })
            await weights.InsertAsync(new MeasureWeight { Name = name, SystemKeyword = keyword, Ratio = ratio, DisplayOrder = 1 });
        var dimensions = services.GetRequiredService<IRepository<MeasureDimension>>();
        foreach (var (name, keyword, ratio) in new[] { ("inch(es)", "inches", 1m), ("feet", "feet", 0.08333333m), ("meter(s)", "meters", 0.0254m), ("millimetre(s)", "millimetres", 25.4m) })
            await dimensions.InsertAsync(new MeasureDimension { Name = name, SystemKeyword = keyword, Ratio = ratio, DisplayOrder = 1 });

        // Only the primary currency and the base weight and dimension ids are saved. Every other
        // setting keeps the defaults that LoadSettingAsync returns.
        var settingService = services.GetRequiredService<ISettingService>();
        var currencySettings = await settingService.LoadSettingAsync<CurrencySettings>();
        currencySettings.PrimaryStoreCurrencyId = currency.Id;
        currencySettings.PrimaryExchangeRateCurrencyId = currency.Id;
        await settingService.SaveSettingAsync(currencySettings);
        var measureSettings = await settingService.LoadSettingAsync<MeasureSettings>();
        measureSettings.BaseWeightId = weights.Table.First(w => w.SystemKeyword == "lb").Id;
        measureSettings.BaseDimensionId = dimensions.Table.First(d => d.SystemKeyword == "inches").Id;
        await settingService.SaveSettingAsync(measureSettings);
    }
}
