/*
 * Imports Squarespace profiles into the store as customers, with their address, roles, password
 * and newsletter subscription. ExtractAsync pages through the profiles endpoint and stages one row
 * per profile that has an id. LoadAsync fetches the map rows for each batch and then calls
 * LoadProfileAsync for every staged row. LoadProfileAsync either sends a non-customer profile to
 * LoadSubscriberAsync, or finds or creates the customer and then calls the shared helpers for
 * roles, password, address and subscription. Roles and the newsletter type id are cached on the
 * MigrationContext, and the map rows written here are read again on later runs to decide reuse,
 * skipping and overwriting.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Squarespace profiles ⇒ store customers, addresses, and newsletter subscriptions.
/// </summary>
/// <remarks>
/// New customers receive a generated password (or the configured fixed one) and must change it;
/// customers due a password recovery e-mail are marked with a generic attribute. An existing
/// store account with the same e-mail becomes the profile's account.
/// </remarks>
public class CustomerMigrator : EntityMigratorBase
{
    /// <summary>
    /// Supplies DefaultPasswordFormat and HashedPasswordFormat to SetPasswordAsync, and
    /// UsernamesEnabled to LoadProfileAsync.
    /// </summary>
    protected readonly CustomerSettings _customerSettings;
    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly IEncryptionService _encryptionService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly INewsLetterSubscriptionTypeService _newsLetterSubscriptionTypeService;

    public CustomerMigrator(MigrationServices services,
        CustomerSettings customerSettings,
        IAddressService addressService,
        ICustomerService customerService,
        IEncryptionService encryptionService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        INewsLetterSubscriptionTypeService newsLetterSubscriptionTypeService)
        : base(services)
    {
        _customerSettings = customerSettings;
        _addressService = addressService;
        _customerService = customerService;
        _encryptionService = encryptionService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _newsLetterSubscriptionTypeService = newsLetterSubscriptionTypeService;
    }

    #region Shared helpers

    /// <summary>
    /// Gets a customer role by its system name, creating it when absent. Cached per run.
    /// </summary>
    /// <param name="context">Migration run context.</param>
    /// <param name="systemName">Role system name.</param>
    /// <param name="name">Display name used when creating the role.</param>
    /// <returns>The existing or newly created role.</returns>
    public async Task<CustomerRole> GetOrCreateRoleAsync(MigrationContext context, string systemName, string name)
    {
        // A blank system name gives null, and AddRoleAsync ignores a null role.
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        // The trimmed, shortened name is both the cache key and the name looked up and stored, so
        // two inputs that differ only past 255 characters share one role.
        systemName = CommonHelper.EnsureMaximumLength(systemName.Trim(), 255);

        // The dictionary lives on the run context under "CustomerRoles" and ignores case, so
        // "registered" and "Registered" hit the same entry.
        var roles = await context.GetOrAddAsync("CustomerRoles", () => Task.FromResult(new Dictionary<string, CustomerRole>(StringComparer.OrdinalIgnoreCase)));
        if (roles.TryGetValue(systemName, out var cached))
            return cached;

        // Roles already in the store are reused and are not changed; only a missing role is
        // inserted.
        var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName);
        if (role is null)
        {
            // When name is null, as in the Registered-role call from LoadProfileAsync, the system
            // name also becomes the display name.
            role = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name ?? systemName, 255),
                SystemName = systemName,
                Active = true,
                IsSystemRole = false
            };

            await _customerService.InsertCustomerRoleAsync(role);
        }

        // Caches both found and newly inserted roles, so each system name costs at most one
        // database lookup per run.
        roles[systemName] = role;

        return role;
    }

    /// <summary>
    /// Resolves a configured mapped-role name, skipping the Registered role and the built-in roles.
    /// </summary>
    /// <param name="context">Migration run context.</param>
    /// <param name="systemName">Configured system name (may be empty).</param>
    /// <returns>The role, or null when it should not be added.</returns>
    protected async Task<CustomerRole> GetSettingsRoleAsync(MigrationContext context, string systemName)
    {
        // Null stays null after the trim and is then handled by the empty check below.
        systemName = systemName?.Trim();

        if (string.IsNullOrEmpty(systemName) ||
            string.Equals(systemName, NopCustomerDefaults.RegisteredRoleName, StringComparison.OrdinalIgnoreCase))
        {
            // every customer is added to the store's Registered role automatically
            return null;
        }

        // Built-in roles are never assigned from settings; the warning key holds the lowercased
        // name, so each such role is reported once per run.
        if (new[] { NopCustomerDefaults.GuestsRoleName, NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.ForumModeratorsRoleName, NopCustomerDefaults.VendorsRoleName }
            .Contains(systemName, StringComparer.OrdinalIgnoreCase))
        {
            await WarnOnceAsync(context, "role/" + systemName.ToLowerInvariant(),
                $"The mapped role '{systemName}' is a role in Nop.Data.3.x's two-role model, so the plugin does not add anyone to it. Customer-group prices and account gating are unavailable.");
            return null;
        }

        // Any other configured name is found or created, using the name itself as the display
        // name.
        return await GetOrCreateRoleAsync(context, systemName, systemName);
    }

    /// <summary>
    /// Adds the customer to the role unless the role is null or the customer already holds it, so
    /// repeated runs add no duplicate mappings.
    /// </summary>
    protected async Task AddRoleAsync(Customer customer, CustomerRole role)
    {
        if (role is null || await _customerService.IsInCustomerRoleAsync(customer, role.SystemName, false))
            return;

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = role.Id
        });
    }

    /// <summary>
    /// Adds a password for the customer — the configured fixed password, otherwise a random one.
    /// </summary>
    protected async Task SetPasswordAsync(MigrationContext context, Customer customer)
    {
        // The fixed password is used only when that mode is set and the setting is not empty;
        // otherwise 24 random bytes are Base64-encoded, giving a 32-character password with no
        // padding.
        var password = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting
            && !string.IsNullOrEmpty(context.Settings.FixedPassword)
            ? context.Settings.FixedPassword
            : Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The stored form follows the store's default password format; any format not matched here
        // leaves Password unset before the insert.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                // Hashed passwords get a new salt each time, and the hash is built from the
                // password and that salt with the configured hash algorithm.
                var saltKey = _encryptionService.CreateSaltKey(Nop.Services.Customers.NopCustomerServicesDefaults.PasswordSaltKeySize);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);
    }

    /// <summary>
    /// Reads the newsletter flag from a profile map row.
    /// </summary>
    public static bool ReadNewsletterFlag(MigrationMap map)
    {
        // A missing map row or empty extra JSON counts as not subscribed.
        if (string.IsNullOrEmpty(map?.ExtraJson))
            return false;

        try
        {
            var extra = JsonNode.Parse(map.ExtraJson) as JsonObject;
            // True only when the root is a JSON object whose "newsletter" value is the boolean
            // true; a string "true", a number or a non-object root all give false.
            return extra?["newsletter"] is JsonValue news && news.TryGetValue<bool>(out var flag) && flag;
        }
        catch (JsonException)
        {
            // Extra JSON that cannot be parsed is read as false and does not fail the row.
            return false;
        }
    }

    /// <summary>
    /// Creates an active, non-deleted subscription for the store's default subscription type
    /// unless the e-mail is already subscribed. Imports never unsubscribe.
    /// </summary>
    /// <returns>The subscription and whether it was just created.</returns>
    protected async Task<(NewsLetterSubscription, bool)> SubscribeAsync(MigrationContext context,
        string email, int languageId, DateTime createdOnUtc)
    {
        // An invalid address returns (null, false); callers read a null subscription as nothing to
        // import.
        if (!CommonHelper.IsValidEmail(email))
            return (null, false);

        // The type id is looked up once per run and cached on the context: the store's type with
        // the lowest DisplayOrder, or 0 when the store has none.
        var typeId = await context.GetOrAddAsync("NewsletterTypeId", async () =>
        {
            var types = await _newsLetterSubscriptionTypeService.GetAllNewsLetterSubscriptionTypesAsync(context.StoreId);

            return types.OrderBy(type => type.DisplayOrder).FirstOrDefault()?.Id ?? 0;
        });
        if (typeId == 0)
        {
            await WarnOnceAsync(context, "newsletter/no-type", "The store has no newsletter subscription type — the newsletter checkbox was not imported.");
            return (null, false);
        }

        // Any subscription already held by this e-mail for the store and type is returned as it
        // is, whether active or not, so an import never reactivates or unsubscribes it.
        var existing = (await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(email, context.StoreId, typeId)).FirstOrDefault();
        if (existing is not null)
            return (existing, false);

        // New subscriptions keep the profile's creation date rather than the import time when the
        // caller passes one.
        var subscription = new NewsLetterSubscription
        {
            NewsLetterSubscriptionGuid = Guid.NewGuid(),
            Email = CommonHelper.EnsureMaximumLength(email, 255),
            Active = true,
            StoreId = context.StoreId,
            CreatedOnUtc = createdOnUtc,
            LanguageId = languageId,
            TypeId = typeId
        };

        await _newsLetterSubscriptionService.InsertNewsLetterSubscriptionAsync(subscription, false);

        return (subscription, true);
    }

    /// <summary>
    /// Handles one non-customer profile: only its newsletter subscription is imported, and only
    /// when the run settings allow it.
    /// </summary>
    protected async Task<LoadResult> LoadSubscriberAsync(MigrationContext context, MigrationStaging row, JsonElement json, string email)
    {
        // Skips unless the run subscribes non-customer profiles, the profile accepts marketing,
        // and the e-mail is present and valid.
        if (!context.Settings.SubscribeNonCustomerProfiles || !SquarespaceJson.Bool(json, "acceptsMarketing", false) || string.IsNullOrEmpty(email) || !CommonHelper.IsValidEmail(email))
        {
            return LoadResult.Skipped("Not-subscribed non-customer profile.", 0);
        }

        var profileMap = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        // A profile already mapped to a subscription is skipped silently with that id, so reruns
        // do not query subscriptions again.
        if (profileMap?.NopEntityName == SquarespaceMigrationDefaults.NewsLetterSubscriptionEntityName)
            return LoadResult.Skipped(null, profileMap.NopEntityId);

        if (profileMap?.NopEntityName == SquarespaceMigrationDefaults.OrderEntityName)
            return LoadResult.Skipped("Newsletter subscription already imported.", profileMap.NopEntityId);

        // Falls back to the default language id, or 0, and to the current UTC time when the
        // profile has no createdOn date.
        var (subscription, created) = await SubscribeAsync(context, email, context.DefaultLanguage?.Id ?? 0, SquarespaceJson.Date(json, "createdOn") ?? DateTime.UtcNow);
        if (subscription is null)
            return LoadResult.Skipped("Invalid e-mail address.", 0);

        // Maps the profile key to the subscription and records whether this run created it, along
        // with the row's content hash.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Profile, row.SourceKey, SquarespaceMigrationDefaults.NewsLetterSubscriptionEntityName, subscription.Id, context.Run.Id, created, email,
            0, null, MigrationMapService.GetContentHash(row.Json));

        // An e-mail already subscribed through another path counts as skipped, not inserted, but
        // is still mapped to this profile.
        return created ? LoadResult.Inserted(subscription.Id) : LoadResult.Skipped("Newsletter subscription already exists.", subscription.Id);
    }

    /// <summary>
    /// Saves a profile address to the customer's address book, reusing the mapped address or an
    /// equal one.
    /// </summary>
    /// <param name="context">Migration run context.</param>
    /// <param name="customer">Owning customer.</param>
    /// <param name="profileId">Squarespace profile id.</param>
    /// <param name="address">The profile's <c>primaryAddress</c> object.</param>
    /// <param name="overwrite">Whether an existing address may be updated.</param>
    /// <returns>The saved address, or null when there is nothing usable.</returns>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, Customer customer, string profileId, JsonElement address, bool overwrite)
    {
        // Nothing is saved unless the value is an object and at least one of the name, city or
        // first-line fields has text.
        if (address.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(
            SquarespaceJson.StrAny(address, new[] { "firstName", "first_name", "city", "addressLine1", "address1" })))
        {
            return null;
        }

        // The customer's e-mail and full name are passed to the address builder, and its warnings
        // are reported once per key.
        var built = await _services.AddressHelper.BuildAsync(address, customer.Email, customer.FirstName + " " + customer.LastName,
            (key, message) => WarnOnceAsync(context, key, message));

        var key = SquarespaceKey.ForProfileAddress(profileId);
        var map = await _services.MapService.GetAsync(context.StoreId, key);

        var addresses = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);

        // Prefers the mapped address if it is still in this customer's address book, otherwise any
        // address equal to the built one, so reruns do not add copies.
        var saved = (map is null ? null : addresses.FirstOrDefault(item => item.Id == map.NopEntityId))
            ?? addresses.FirstOrDefault(item => Services.Helpers.AddressHelper.AddressesEqual(item, built));

        // True only when the found address is the mapped one; an address matched by equality alone
        // is not treated as mapped.
        var mapped = map is not null && map.NopEntityId == saved?.Id;
        var createdNow = false;

        // Only when no match exists is the built address inserted and linked to the customer.
        if (saved is null)
        {
            await _addressService.InsertAddressAsync(built);
            await _customerService.InsertCustomerAddressAsync(customer, built);

            saved = built;
            createdNow = true;
        }
        else if (mapped && map.CreatedByPlugin && overwrite)
        {
            saved.FirstName = built.FirstName;
            saved.LastName = built.LastName;
            saved.Email = built.Email;
            saved.CountryId = built.CountryId;
            saved.StateProvinceId = built.StateProvinceId;
            saved.City = built.City;
            saved.Address1 = built.Address1;
            saved.Address2 = built.Address2;
            saved.ZipPostalCode = built.ZipPostalCode;
            saved.PhoneNumber = built.PhoneNumber;

            await _addressService.UpdateAddressAsync(saved);
        }

        // Only a mapped row keeps its earlier CreatedByPlugin flag; an address matched by equality
        // alone is recorded as not created by the plugin, and a new insert as created.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProfileAddress, key, SquarespaceMigrationDefaults.AddressEntityName,
            saved.Id, context.Run.Id, mapped ? map.CreatedByPlugin : createdNow, null, customer.Id);

        return saved;
    }

    #endregion

    /// <summary>
    /// Identifies this migrator as the Customers migration step.
    /// </summary>
    public override MigrationStepType StepType => MigrationStepType.Customers;

    #region Extract

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // Each profile with an id becomes one staging row keyed by that id, with its raw JSON and
        // page position; profiles without an id add no rows.
        var total = await ExtractPagedAsync(context, SquarespaceEndpoints.Profiles, null, SquarespaceEndpoints.ProfilesList,
            (profile, position) =>
            {
                var id = SquarespaceJson.Str(profile, "id");
                if (string.IsNullOrEmpty(id))
                    return Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>());

                return Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>
                {
                    NewRow(context, SquarespaceEntityType.Profile, SquarespaceKey.For(SquarespaceEntityType.Profile, id), null, position, profile.GetRawText())
                });
            });

        await EndExtractAsync(context, total);
    }

    #endregion

    #region Load

    /// <summary>
    /// Each batch first fetches the map rows for both the profile keys and the matching
    /// profile-address keys, so the lookups in LoadProfileAsync and SaveAddressAsync find them.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        // warm the map cache for the batch's profiles and their addresses
        await LoadRootsAsync(context, new[] { SquarespaceEntityType.Profile }, SquarespaceMigrationDefaults.LoadBatchCustomers,
            async batch => await _services.MapService.GetManyAsync(context.StoreId,
                batch.Select(row => row.SourceKey).Concat(batch.Select(row => SquarespaceKey.ForProfileAddress(SquarespaceKey.Id(row.SourceKey))))),
            (row, json) => LoadProfileAsync(context, row, json));
    }

    /// <summary>
    /// Imports one Squarespace profile as a Nop customer, with its billing address and
    /// newsletter subscription.
    /// </summary>
    protected async Task<LoadResult> LoadProfileAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        // Uses the JSON id when present, otherwise the id taken from the staging key.
        var id = SquarespaceJson.Str(json, "id") ?? SquarespaceKey.Id(row.SourceKey);

        var email = SquarespaceJson.Str(json, "email")?.Trim().ToLowerInvariant();

        // hasAccount defaults to true, so a profile counts as a guest only when it says it has no
        // account and is a customer; every guest therefore also has orders.
        var isGuest = !SquarespaceJson.Bool(json, "hasAccount", true) && SquarespaceJson.Bool(json, "isCustomer", false);
        var hasOrders = SquarespaceJson.Bool(json, "isCustomer", false);

        // non-customer profiles only bring their newsletter subscription
        if (!isGuest && !hasOrders && !settings.ImportNonCustomerProfiles)
            return await LoadSubscriberAsync(context, row, json, email);

        // An invalid e-mail is dropped and a warning is logged, unless the settings allow invalid
        // e-mails; the profile then continues as if it had none.
        if (!string.IsNullOrEmpty(email) && !CommonHelper.IsValidEmail(email) && !settings.AllowInvalidEmails)
        {
            await WarnAsync(context, $"The e-mail '{email}' of profile '{id}' is invalid — the address was not imported.",
                SquarespaceEntityType.Profile, row.SourceKey);

            email = null;
        }

        var noEmail = string.IsNullOrEmpty(email);

        // A profile without an e-mail is skipped unless the settings import such profiles as
        // guests, in which case a placeholder address built from the profile id is used.
        if (noEmail)
        {
            if (!settings.ImportCustomersWithoutEmailAsGuests)
                return LoadResult.Skipped("Profile has no e-mail address.", 0);

            email = $"squarespace-{id}@{SquarespaceMigrationDefaults.PlaceholderEmailDomain}";

            await WarnOnceAsync(context, "placeholder-email", "Profiles without an e-mail got a placeholder address. Review them; this transient pool is cleaned by the installed plugin's BeginRun cron (recent, guest-only, never logged in).");
        }

        // The content hash of the staged JSON is compared by ShouldUpdate below and stored on the
        // final map row.
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var sourceHash = MigrationMapService.GetContentHash(row.Json);

        #region match existing entities

        Customer existing = null;

        // Only a map row that points at a customer links the profile directly; rows for other
        // entities fall through to e-mail matching.
        if (map?.NopEntityName == SquarespaceMigrationDefaults.CustomerEntityName)
        {
            existing = await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        }

        // A deleted customer the plugin did not create is not linked here.
        if (existing?.Deleted == true && map?.CreatedByPlugin != true)
        {
            // a deleted customer the plugin did not create is left alone
            existing = null;
        }

        // A deleted customer is restored only when OverwriteExisting is set; otherwise the profile
        // is skipped with a warning.
        if (existing?.Deleted == true && !settings.OverwriteExisting)
        {
            await WarnAsync(context, $"Customer '{id}' was deleted in the store admin — not restored.",
                SquarespaceEntityType.Profile, row.SourceKey, existing.Id);

            return LoadResult.Skipped("Deleted customer.", existing.Id);
        }

        // A live customer whose source has not changed, as ShouldUpdate decides, is skipped
        // without any writes.
        if (existing is not null && !existing.Deleted && !ShouldUpdate(context, map, null, sourceHash))
            return LoadResult.Skipped(null, existing.Id);

        // Here existing is non-null only when the map row was found, so created is true for new
        // customers or for customers the plugin made.
        var created = existing is null || map.CreatedByPlugin;

        // Placeholder e-mails are not used in the guest-key lookup.
        if (existing is null && !noEmail)
        {
            // reuse the customer behind an e-mail-keyed map row left by an earlier run
            var byEmailMap = await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.ForGuest(email));
            if (byEmailMap is not null)
            {
                var byEmail = await _customerService.GetCustomerByIdAsync(byEmailMap.NopEntityId);
                // A deleted customer behind the e-mail-keyed row is not reused here and is left to
                // the e-mail lookup below.
                if (byEmail is not null && !byEmail.Deleted)
                {
                    existing = byEmail;
                    created = byEmailMap.CreatedByPlugin;

                    await LogAsync(context, MigrationLogLevel.Info, $"Profile '{id}' relinked from an e-mail-keyed map row left by an earlier run.",
                        null, SquarespaceEntityType.Profile, row.SourceKey, byEmail.Id);
                }
            }
        }

        if (existing is null)
        {
            // a store account with the same e-mail becomes this profile's account
            var byEmail = await GetCustomerByEmailAsync(email);
            if (byEmail is not null)
            {
                existing = byEmail;
                created = false;

                if (byEmail.Deleted)
                {
                    // A deleted account found by e-mail is skipped unless OverwriteExisting is
                    // set, and in that case it is restored with a warning.
                    if (!settings.OverwriteExisting)
                    {
                        await WarnAsync(context, $"The store account '{email}' is deleted — not restored.",
                            SquarespaceEntityType.Profile, row.SourceKey, byEmail.Id);

                        return LoadResult.Skipped("Deleted store account.", 0);
                    }

                    await WarnAsync(context, $"The store account '{email}' was deleted — restored.",
                        SquarespaceEntityType.Profile, row.SourceKey, byEmail.Id);
                }
            }
        }

        #endregion

        var now = DateTime.UtcNow;

        // Restores the customer; the actual save happens at UpdateCustomerAsync below.
        if (existing is not null && existing.Deleted)
        {
            existing.Deleted = false;

            // the restore trims the suffix CustomerService appended at deletion
            var deletedSuffix = NopCustomerServicesDefaults.CustomerDeletedSuffix;
            // Removes exactly the length of the deletion suffix, and only when the username ends
            // with it.
            if (existing.Username?.EndsWith(deletedSuffix, StringComparison.Ordinal) == true)
                existing.Username = existing.Username[..^deletedSuffix.Length];
        }

        var isNew = existing is null;

        if (isNew)
        {
            // CreatedOnUtc and LastActivityDateUtc are set to now so the insert has values; the
            // source dates replace them further down.
            existing = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = CommonHelper.EnsureMaximumLength(email, 1000),
                Active = true,
                CreatedOnUtc = now,
                LastActivityDateUtc = now
            };

            await _customerService.InsertCustomerAsync(existing);

            // The map row is saved right after the insert, so the profile key points at the new
            // customer id before the later steps run; its hash stays empty until the final
            // SaveAsync writes the real one.
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Profile, row.SourceKey,
                SquarespaceMigrationDefaults.CustomerEntityName, existing.Id, context.Run.Id, true, email, 0, null, string.Empty);
        }

        #region data

        // names: explicit fields first, then the address's own name, then the e-mail
        var first = SquarespaceJson.Str(json, "firstName");
        var last = SquarespaceJson.Str(json, "lastName");

        // A missing address gives a default JsonElement whose kind is Undefined, so the object
        // checks below and in SaveAddressAsync treat it as no address.
        var address = SquarespaceJson.Get(json, "address") ?? default;

        if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last))
        {
            first = SquarespaceJson.Str(address, "firstName");
            last = SquarespaceJson.Str(address, "lastName");
        }

        if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last) && !noEmail)
        {
            // fall back to the e-mail's local part
            var emailName = email.Split('@')[0].Replace('.', ' ').Replace('_', ' ');
            (first, last) = NameHelper.Split(emailName);
        }

        // Data is written for new customers, for customers the plugin created, or for any customer
        // when OverwriteExisting is set; otherwise only the password, roles and missing links are
        // added.
        var overwrite = isNew || created || context.Settings.OverwriteExisting;

        if (overwrite)
        {
            existing.Email = CommonHelper.EnsureMaximumLength(email, 1000);

            // An existing username is never replaced; a new one is taken from the e-mail only when
            // usernames are enabled.
            if (_customerSettings.UsernamesEnabled && string.IsNullOrEmpty(existing.Username))
                existing.Username = existing.Email;

            existing.FirstName = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(first), 1000);
            existing.LastName = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(last), 1000);

            if (address.ValueKind == JsonValueKind.Object)
            {
                // Country and state ids fall back to 0 when the country code or state does not
                // resolve; state lookup is not tried without a country.
                var country = await _services.AddressHelper.GetCountryAsync(SquarespaceJson.Str(address, "countryCode"));
                var state = country is null ? null : await _services.AddressHelper.GetStateAsync(country.Id, SquarespaceJson.Str(address, "state"), SquarespaceJson.Str(address, "state"));

                existing.Phone = CommonHelper.EnsureMaximumLength(SquarespaceJson.Str(address, "phone"), 1000);

                existing.StreetAddress = CommonHelper.EnsureMaximumLength(SquarespaceJson.Str(address, "address1"), 1000);
                existing.StreetAddress2 = CommonHelper.EnsureMaximumLength(SquarespaceJson.Str(address, "address2"), 1000);
                existing.City = CommonHelper.EnsureMaximumLength(SquarespaceJson.Str(address, "city"), 1000);
                existing.ZipPostalCode = CommonHelper.EnsureMaximumLength(SquarespaceJson.Str(address, "postalCode"), 1000);
                existing.CountryId = country?.Id ?? 0;
                existing.StateProvinceId = state?.Id ?? 0;
            }

            {
                // Builds the admin note from the profile id, the guest and order flags, the order
                // count, and the total spent, formatted with the invariant culture and followed by
                // its currency.
                var orderCount = SquarespaceJson.Int(json, "transactionsSummary.orderCount") ?? 0;

                existing.AdminComment = $"Migrated from Squarespace — profile id: {id}, isGuest: {isGuest}, hasOrders: {hasOrders}, numberOfIssues: {orderCount}, orderCount: {SquarespaceJson.Int(json, "transactionsSummary.orderCount") ?? 0}, total spent: {SquarespaceJson.Money(json, "transactionsSummary.totalOrderAmount").ToString(SquarespaceMigrationDefaults.MoneyFormat, System.Globalization.CultureInfo.InvariantCulture)} "
                    + (SquarespaceJson.Currency(json, "transactionsSummary.totalOrderAmount") ?? string.Empty).TrimEnd()
                    + (noEmail ? ", no e-mail address" : string.Empty);
            }
        }

        // A password is needed for new customers and for found accounts that have none.
        var needsPassword = isNew || await _customerService.GetCurrentPasswordAsync(existing.Id) is null;

        // Keeps the original registration store for existing accounts and sets the run's store
        // only when none is recorded.
        existing.RegisteredInStoreId = existing.RegisteredInStoreId > 0 ? existing.RegisteredInStoreId : context.StoreId;

        // Only new customers take the source creation date; existing accounts keep theirs.
        if (isNew)
            existing.CreatedOnUtc = SquarespaceJson.Date(json, "createdOn") ?? now;

        if (overwrite)
        {
            // Falls back to the creation date for new customers, or keeps the current value for
            // existing ones, when lastUpdatedOn is missing.
            existing.LastActivityDateUtc = SquarespaceJson.Date(json, "lastUpdatedOn") ?? (isNew ? existing.CreatedOnUtc : existing.LastActivityDateUtc);
        }

        if (needsPassword)
        {
            // a generated password must be changed at the first login
            existing.MustChangePassword = settings.PasswordMode != PasswordMode.FixedPasswordFromSetting && !noEmail;
        }

        // The customer is saved before the role and password steps below, which refer to it.
        await _customerService.UpdateCustomerAsync(existing);

        // The Registered role is found or created, then added first, so the Guests check below
        // sees the customer as registered.
        await AddRoleAsync(existing, await GetOrCreateRoleAsync(context, NopCustomerDefaults.RegisteredRoleName, null));
        await AddRoleAsync(existing, await GetSettingsRoleAsync(context, settings.DefaultCustomerRoleSystemName));

        // a registered customer leaves the Guests role
        var guestsRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        // Guests is removed only when the role exists, the customer holds it, and the customer is
        // now registered.
        if (guestsRole is not null && await _customerService.IsInCustomerRoleAsync(existing, NopCustomerDefaults.GuestsRoleName, false) && await _customerService.IsRegisteredAsync(existing, false))
            await _customerService.RemoveCustomerRoleMappingAsync(existing, guestsRole);

        if (needsPassword)
            await SetPasswordAsync(context, existing);

        await AddRoleAsync(existing, await GetSettingsRoleAsync(context, settings.ExtraCustomerRoleSystemName));

        // The customer's stored address fields were set above; this also adds the entry to the
        // address book.
        var newAddress = await SaveAddressAsync(context, existing, id, address, overwrite);
        // Billing and shipping both point at the saved address when data may be overwritten or
        // when no billing address is set yet.
        if (newAddress is not null && (overwrite || existing.BillingAddressId is null))
        {
            existing.BillingAddressId = newAddress.Id;
            existing.ShippingAddressId = newAddress.Id;

            await _customerService.UpdateCustomerAsync(existing);
        }

        #endregion

        // Starts from the newsletter flag stored on the earlier map row, so a subscription
        // recorded on a past run stays recorded.
        var newsletter = ReadNewsletterFlag(map) || map?.NopEntityName == SquarespaceMigrationDefaults.OrderEntityName && map.CreatedByPlugin;
        // Subscribes only when the run imports newsletters, the e-mail is real and the profile
        // accepts marketing.
        if (settings.ImportNewsletterSubscriptions && !noEmail && SquarespaceJson.Bool(json, "acceptsMarketing", false))
        {
            var (_, newsletterCreated) = await SubscribeAsync(context, existing.Email, existing.LanguageId ?? context.DefaultLanguage?.Id ?? 0, SquarespaceJson.Date(json, "createdOn") ?? now);
            newsletter |= newsletterCreated;
        }

        // Flags the customer for a password recovery e-mail by storing the run id, only in the
        // recovery mode, for real e-mails, for customers who just received a password, and for
        // those with orders when the settings require it.
        if (needsPassword && !noEmail && settings.PasswordMode == PasswordMode.RandomPasswordAndQueuePasswordRecovery
            && (!settings.SendPasswordRecoveryOnlyToCustomersWithOrders || (SquarespaceJson.Int(json, "transactionsSummary.orderCount") ?? 0) > 0))
        {
            await _services.GenericAttributeService.SaveAttributeAsync(existing, SquarespaceMigrationDefaults.PasswordRecoveryPendingAttribute, context.Run.Id);
        }

        // The final map row stores the content hash, so the next run's ShouldUpdate can skip
        // unchanged profiles, and the extra JSON that ReadNewsletterFlag reads back.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Profile, row.SourceKey,
            SquarespaceMigrationDefaults.CustomerEntityName, existing.Id, context.Run.Id, created, existing.Email, 0, null, sourceHash,
            new JsonObject
            {
                ["isGuest"] = isGuest,
                ["hasOrders"] = hasOrders,
                ["numberOfIssues"] = SquarespaceJson.Int(json, "transactionsSummary.orderCount"),
                ["emailMissing"] = noEmail,
                ["newsletter"] = newsletter
            }.ToJsonString());

        // Accounts matched by map or e-mail are reported as updated even when the overwrite rules
        // left their data unchanged.
        return isNew ? LoadResult.Inserted(existing.Id) : LoadResult.Updated(existing.Id);
    }

    #endregion
}
