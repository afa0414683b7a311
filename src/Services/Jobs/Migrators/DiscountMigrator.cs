/*
 * Moves Squarespace discounts into nopCommerce discounts in two phases: extraction and loading.
 * Extraction pages through the discounts endpoint oldest first and stores each discount's raw JSON
 * as a staging row. Loading reads those rows back and either creates a nopCommerce discount or
 * updates the one recorded in the migration map for that source key. On the way it skips some
 * rows, maps Squarespace type and criteria onto a nopCommerce discount type and usage limit,
 * collects the conditions that keep a new discount inactive, and links products for
 * category-restricted discounts. Each loaded row finally saves the map with a content hash and an
 * extra JSON blob; the next run reads that blob back to decide the active flag.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators
{
    /// <summary>
    /// Migrator for the Discounts step; the map service and warning helpers it uses come from the
    /// base class through the services bundle.
    /// </summary>
    public class DiscountMigrator : EntityMigratorBase
    {
        protected readonly IDiscountService _discountService;
        protected readonly IProductService _productService;

        public DiscountMigrator(MigrationServices services, IDiscountService discountService, IProductService productService)
            : base(services)
        {
            _discountService = discountService;
            _productService = productService;
        }

        public override MigrationStepType StepType => MigrationStepType.Discounts;

        public override async Task ExtractAsync(MigrationContext context)
        {
            // The page callback below maps each discount element to at most one staging row. An
            // element with neither an id nor a code yields an empty list, so it is dropped without
            // a row or warning.
            await BeginExtractAsync(context);

            // Ascending creation order keeps offset paging stable while pages are fetched, and
            // gives each row a position in that order.
            var query = new Dictionary<string, string>
            {
                ["limit"] = SquarespaceMigrationDefaults.DiscountsPageSize.ToString(),
                ["sortBy"] = "createdOn",
                ["sortOrder"] = "ASC"
            };

            int total = await ExtractOffsetPagedAsync(context, SquarespaceEndpoints.Discounts, query,
                SquarespaceEndpoints.DiscountsList, SquarespaceMigrationDefaults.DiscountsPageSize,
                (json, position) =>
                {
                    string? id = GetId(json);
                    IList<MigrationStaging> list = string.IsNullOrEmpty(id)
                        ? new List<MigrationStaging>()
                        : new List<MigrationStaging> { NewRow(context, SquarespaceEntityType.Discount, SquarespaceKey.For(SquarespaceEntityType.Discount, id), null, position, json.GetRawText()) };

                    return Task.FromResult(list);
                });

            // The count returned by the pager is passed on to close the extract phase.
            await EndExtractAsync(context, total);
        }

        /// <summary>Squarespace discount id, or its code when there is none.</summary>
        public static string? GetId(JsonElement discount)
        {
            // Falls back to "code" so that discounts without an id still get a staging key; two
            // id-less discounts sharing a code would therefore share a key.
            return SquarespaceJson.StrAny(discount, "id", "code");
        }

        public override async Task LoadAsync(MigrationContext context)
        {
            // product mappings for promotions restricted to a category
            await _services.MapService.PreloadAsync(context.StoreId, SquarespaceEntityType.Product);

            // Only Discount rows are roots here; each row's JSON goes to LoadDiscountAsync, and
            // its LoadResult reports insert, update or skip.
            await LoadRootsAsync(context, new[] { SquarespaceEntityType.Discount }, SquarespaceMigrationDefaults.LoadBatchDefault, null,
                (row, json) => LoadDiscountAsync(context, row, json));
        }

        // ---------- criteria / description ----------

        protected static (decimal? amount, string? currency) GetMinimumCartTotal(JsonElement criteria)
        {
            // The first field in this order that yields a money value wins, and its currency is
            // read from that same field; for example, if both minimumCartTotal and minimumSpend
            // are present, only minimumCartTotal is used.
            foreach (string field in new[] { "minimumOrderSubtotal", "minimumCartTotal", "minimumAmount", "minSubtotal", "minimumSpend" })
            {
                decimal? amount = SquarespaceJson.MoneyN(criteria, field);

                if (amount != null)
                {
                    return (amount, SquarespaceJson.Currency(criteria, field));
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Builds the plain-text admin comment that keeps Squarespace details nopCommerce cannot
        /// represent, such as the minimum cart total, the schedule and the product or SKU
        /// selections.
        /// </summary>
        protected static string Describe(JsonElement discount)
        {
            var lines = new StringBuilder();

            lines.AppendLine($"Squarespace discount {GetId(discount)}: {SquarespaceJson.Str(discount, "code")}");
            lines.AppendLine($"Type: {SquarespaceJson.Str(discount, "type")} | trigger: {SquarespaceJson.Str(discount, "trigger")} | criteria: {SquarespaceJson.Str(discount, "criteria")}");

            if (SquarespaceJson.Str(discount, "criteria") == SquarespaceMigrationDefaults.DiscountTypePromotion)
            {
                JsonElement criteria = SquarespaceJson.Get(discount, "promotion").GetValueOrDefault();
                (decimal? minimum, string? minimumCurrency) = GetMinimumCartTotal(criteria);

                lines.AppendLine($"Promotion minimum cart total: {(minimum == null ? "(none)" : MoneyHelper.Format(minimum.Value, minimumCurrency))}");
            }

            // The redemption limit is read from overallRedemptionLimit, or from usageLimit when
            // the first is absent; LoadDiscountAsync reads the limit the same way.
            int? redemptionLimit = SquarespaceJson.Int(discount, "overallRedemptionLimit") ?? SquarespaceJson.Int(discount, "usageLimit");

            if (redemptionLimit != null)
            {
                lines.AppendLine($"Overall redemption limit: {redemptionLimit}");
            }

            if (SquarespaceJson.Bool(discount, "singleUsePerCustomer"))
            {
                int? perCustomer = SquarespaceJson.Int(discount, "redemptionPerCustomer");

                // The per-customer line is written only for a positive count; a missing count
                // compares as false and prints nothing.
                if (perCustomer > 0 && SquarespaceJson.Bool(discount, "singleUsePerCustomer"))
                {
                    lines.AppendLine($"Redemption limit per customer: {SquarespaceJson.Int(discount, "redemptionPerCustomer")}");
                }
            }

            // The schedule is copied as raw JSON text rather than converted.
            if (SquarespaceJson.Get(discount, "scheduling") != null)
            {
                lines.AppendLine($"Schedule: {SquarespaceJson.Get(discount, "scheduling").Value.GetRawText()}");
            }

            if (SquarespaceJson.TryGet(discount, "productIds", out JsonElement productIds))
            {
                lines.AppendLine($"Selected products: {productIds.GetRawText()}");
            }

            if (SquarespaceJson.TryGet(discount, "selectedSkus", out JsonElement selectedSkus))
            {
                lines.AppendLine($"Selected SKUs: {selectedSkus.GetRawText()}");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return lines.ToString().TrimEnd();
        }

        // ---------- load ----------

        protected static bool? ReadImportedActive(MigrationMap map)
        {
            // Returns null when there is no map, no extra JSON, unparsable JSON, or no boolean
            // under the active key, so callers cannot tell "never recorded" from "corrupt".
            if (string.IsNullOrEmpty(map?.ExtraJson))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(map.ExtraJson) is JsonObject extra
                    && extra[SquarespaceMigrationDefaults.ExtraKeyActive] is JsonValue active
                    && active.TryGetValue(out bool value) ? value : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Skips, in this order, free-shipping types, unknown types, currency-blocked promotions,
        /// expired discounts (unless settings allow them), mapped discounts deleted in nopCommerce,
        /// and rows ShouldUpdate rejects. Only after those checks does it write anything.
        /// </summary>
        protected async Task<LoadResult> LoadDiscountAsync(MigrationContext context, MigrationStaging row, JsonElement json)
        {
            SquarespaceMigrationSettings settings = context.Settings;
            string? name = HtmlHelper.SingleLine(SquarespaceJson.Str(json, "name"));
            string type = SquarespaceJson.Str(json, "type")?.ToUpperInvariant() ?? string.Empty;
            string trigger = SquarespaceJson.Str(json, "trigger")?.ToUpperInvariant() ?? string.Empty;
            // Type, trigger and criteria are upper-cased so the comparisons below are exact. A
            // missing criteria counts as "ALL", which adds no applicability condition.
            string criteria = SquarespaceJson.Str(json, "criteria")?.ToUpperInvariant() ?? "ALL";
            string? code = HtmlHelper.Code(SquarespaceJson.StrAny(json, "code", "codeCompact", "codeCompacted", "key"));

            // Display name falls back to the cleaned code, then to the staging source key, so
            // later messages always have a name.
            name ??= code ?? row.SourceKey;

            // The prefix check runs before the known-type check so free-shipping variants get this
            // specific warning instead of the generic unknown-type one.
            if (type.StartsWith("FREE_SHIPPING", StringComparison.Ordinal))
            {
                await WarnAsync(context, $"Discount \"{name}\" type {type}: Squarespace promotes free shipping, but per-merchant shipping rate rewards have no generic nopCommerce equivalent — not imported to nopCommerce (review and migrate manually if needed).", SquarespaceEntityType.Discount, row.SourceKey);
                return LoadResult.Skipped(type + " (not supported)");
            }

            if (type is not (SquarespaceMigrationDefaults.DiscountTypePromotion or SquarespaceMigrationDefaults.DiscountTypeCode or SquarespaceMigrationDefaults.DiscountTypeSales))
            {
                await WarnAsync(context, $"Discount \"{name}\": unknown Squarespace type \"{type}\" — skipped.", SquarespaceEntityType.Discount, row.SourceKey);
                return LoadResult.Skipped(type + " (not supported)");
            }

            // Promotions carry a money amount, so they are skipped when the base class's currency
            // check blocks this context.
            if (type == SquarespaceMigrationDefaults.DiscountTypePromotion && IsCurrencyBlocked(context))
            {
                return LoadResult.Skipped("not in selected store currency (store-wide promotion)");
            }

            DateTime? validTo = SquarespaceJson.Date(json, "disabledOn"); // Squarespace deactivation date
            // A discount counts as expired when its status equals the past-status constant,
            // ignoring case, or when its disabledOn date is already earlier than the current UTC
            // time.
            bool expired = string.Equals(SquarespaceJson.Str(json, "status"), SquarespaceMigrationDefaults.DiscountStatusPast, StringComparison.OrdinalIgnoreCase) || (validTo != null && validTo.Value < DateTime.UtcNow);

            if (expired && !settings.ImportExpiredDiscounts)
            {
                return LoadResult.Skipped("expired");
            }

            string hash = MigrationMapService.GetContentHash(row.Json);
            MigrationMap map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
            Discount? discount = map == null ? null : await _discountService.GetDiscountByIdAsync(map.NopEntityId);

            // A map with a content hash but no live discount means the discount was deleted in
            // nopCommerce after import; it is recreated only when OverwriteExisting is set, and
            // then it is treated as new.
            if (discount == null && !string.IsNullOrEmpty(map?.ContentHash) && !settings.OverwriteExisting)
            {
                await WarnAsync(context, $"Discount \"{name}\": the mapped nopCommerce discount no longer exists — not recreated.", SquarespaceEntityType.Discount, row.SourceKey, map.NopEntityId);

                return LoadResult.Skipped("mapped discount was deleted in nopCommerce", map.NopEntityId);
            }

            // An existing discount that ShouldUpdate judges unchanged is skipped, but its id is
            // still reported.
            if (discount != null && !ShouldUpdate(context, map, SquarespaceJson.Date(json, "modifiedOn"), hash))
            {
                return LoadResult.Skipped(null, discount.Id);
            }

            bool isNew = discount == null;

            discount ??= new Discount();

            // A code is required when the trigger says so outright, or when a code exists and the
            // trigger is neither automatic nor the sale rule type.
            bool hasCode = trigger == SquarespaceMigrationDefaults.TriggerCodeRequired
                           || (!string.IsNullOrEmpty(code) && trigger != SquarespaceMigrationDefaults.TriggerAutomatic && trigger != SquarespaceMigrationDefaults.DiscountRuleTypeSale);

            // When a coupon applies and the code differs from the name (ignoring case), the code
            // is appended to the name between the message separators; the result is cut to 200
            // characters.
            discount.Name = CommonHelper.EnsureMaximumLength(!hasCode || string.IsNullOrEmpty(code) || string.Equals(name, code, StringComparison.OrdinalIgnoreCase)
                ? name : name + MigrationMessages.DiscountDescrSuffixCodeSeparator + code + MigrationMessages.DiscountDescrSuffixCloseParen, 200);
            discount.RequiresCouponCode = hasCode && !string.IsNullOrEmpty(code);
            // Coupon codes are cut to 100 characters; the warning below checks the untruncated
            // code length.
            discount.CouponCode = discount.RequiresCouponCode ? CommonHelper.EnsureMaximumLength(code!, 100) : null;

            if (discount.RequiresCouponCode && code!.Length > 100)
            {
                await WarnAsync(context, $"Discount code \"{code}\" exceeds the nopCommerce 100 character limit and was truncated.", SquarespaceEntityType.Discount, row.SourceKey);
            }

            discount.AdminComment = Describe(json);
            discount.StartDateUtc = SquarespaceJson.Date(json, "enabledOn");
            discount.EndDateUtc = validTo;
            // These fields are reset on every load, so edits made to them in nopCommerce are
            // overwritten on update.
            discount.IsCumulative = false;
            discount.MaximumDiscountedQuantity = null;
            discount.VendorId = null;
            discount.AppliedToSubCategories = false;

            int? overallLimit = SquarespaceJson.Int(json, "overallRedemptionLimit") ?? SquarespaceJson.Int(json, "usageLimit");

            // singleUsePerCustomer takes priority over an overall limit: for example, limit 50
            // with single use set gives one use per customer, and the 50 only appears in the admin
            // comment. With no single use and limit 50, the discount allows 50 uses in total.
            if (!SquarespaceJson.Bool(json, "singleUsePerCustomer") && (overallLimit ?? 0) > 0)
            {
                discount.DiscountLimitation = DiscountLimitationType.NTimesOnly;
                discount.LimitationTimes = overallLimit.Value;
            }
            else if (SquarespaceJson.Bool(json, "singleUsePerCustomer"))
            {
                discount.DiscountLimitation = DiscountLimitationType.NTimesPerCustomer; // one time per customer
                discount.LimitationTimes = 1;
            }
            else
            {
                discount.DiscountLimitation = DiscountLimitationType.Unlimited;
                discount.LimitationTimes = 0;
            }

            // Restricted products are gathered from productIds plus each sitewideDiscounts entry's
            // productId, with blanks removed and duplicates dropped.
            List<string> productIds = SquarespaceJson.Strings(json, "productIds")
                .Concat(SquarespaceJson.Arr(json, "sitewideDiscounts").Select(product => SquarespaceJson.Str(product, "productId")))
                .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

            switch (type)
            {
                case SquarespaceMigrationDefaults.DiscountTypeSales:
                    // Sales-type rows become shipping discounts at 100 percent with zero amount.
                    discount.DiscountType = DiscountType.AssignedToShipping;
                    discount.UsePercentage = true;
                    discount.DiscountPercentage = 100;
                    discount.DiscountAmount = 0;
                    break;

                case SquarespaceMigrationDefaults.DiscountTypePromotion:
                    // A category restriction becomes a SKU discount only when there are products
                    // to attach; otherwise the discount applies to the order subtotal.
                    discount.DiscountType = (criteria == SquarespaceMigrationDefaults.CriteriaCategory && productIds.Any() ? DiscountType.AssignedToSkus : DiscountType.AssignedToOrderSubTotal);
                    discount.UsePercentage = false;
                    // promotionValue is preferred over value, and the chosen amount goes through
                    // ToPrimaryAsync before it is stored.
                    discount.DiscountAmount = await ToPrimaryAsync(context, SquarespaceJson.MoneyN(json, "promotionValue") ?? SquarespaceJson.Money(json, "value"));
                    discount.DiscountPercentage = 0;
                    break;

                default: // code promotions: a percentage off
                    discount.DiscountType = (criteria == SquarespaceMigrationDefaults.CriteriaCategory && productIds.Any() ? DiscountType.AssignedToSkus : DiscountType.AssignedToOrderSubTotal);
                    discount.UsePercentage = true;
                    decimal? pct = SquarespaceJson.Dec(json, "percentageOffForProducts");
                    // When percentageOffForProducts is absent, value and then amountOff are tried;
                    // with none of them present the percentage is 0, which the zero-value
                    // condition below catches.
                    decimal percentage = pct ?? SquarespaceJson.Dec(json, "value") ?? SquarespaceJson.Dec(json, "amountOff") ?? 0;

                    // Only fallback values strictly between 0 and 1 are treated as fractions, e.g.
                    // 0.15 becomes 15; exactly 1 stays 1 percent. The warning is issued once per
                    // context under its key.
                    if (pct == null && percentage > 0 && percentage < 1)
                    {
                        percentage *= 100;
                        await WarnOnceAsync(context, "DiscountPercentFraction", "Discount values look like a 0-1 fraction rather than a percentage — converted to a percentage - verify DiscountType in the export.");
                    }

                    discount.DiscountPercentage = Math.Round(percentage, 4);
                    discount.DiscountAmount = 0;
                    break;
            }

            discount.MaximumDiscountAmount = null;

            // Each entry added to this list explains why the discount should not be live; any
            // entry makes a new discount inactive and is appended to the admin comment.
            var conditions = new List<string>();

            if (criteria == SquarespaceMigrationDefaults.CriteriaAllProducts)
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixWholeCatalog);
            }
            else if (criteria == SquarespaceMigrationDefaults.CriteriaCategory && !productIds.Any())
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixCategoryRestrictionEmpty);
            }
            else if (criteria is not ("ALL" or SquarespaceMigrationDefaults.CriteriaCategory))
            {
                conditions.Add(MigrationMessages.DiscountDescrPrefixUnknownApplicability + criteria);
            }

            if (type == SquarespaceMigrationDefaults.DiscountTypeSales && SquarespaceJson.Get(json, "sitewideDiscounts") != null)
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixSalePricesNotImported);
            }

            if (type == SquarespaceMigrationDefaults.DiscountTypeSales && criteria == SquarespaceMigrationDefaults.CriteriaCategory && productIds.Any())
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixSelProds);
            }

            if (hasCode && string.IsNullOrEmpty(code))
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixNoCode);
            }

            // Duplicate coupon codes are checked only for new discounts, across hidden and
            // inactive ones too; an updated discount already owns its code.
            if (isNew && discount.RequiresCouponCode && (await _discountService.GetAllDiscountsAsync(couponCode: discount.CouponCode, showHidden: true, isActive: null)).Any())
            {
                conditions.Add(MigrationMessages.DiscountDescrPrefixCodeAlreadyExists + discount.CouponCode + MigrationMessages.DiscountDescrSuffixCodeAlreadyExists);
            }

            // The zero-value check is skipped for sales rows, which are always set to 100 percent.
            if (type != SquarespaceMigrationDefaults.DiscountTypeSales && (discount.UsePercentage ? discount.DiscountPercentage : discount.DiscountAmount) <= decimal.Zero)
            {
                conditions.Add(MigrationMessages.DiscountDescrSuffixZeroValue);
            }

            bool? active = ReadImportedActive(map);

            // New discounts are active only when not expired and with no conditions. Existing
            // discounts with conditions keep their current flag unless expired. Existing discounts
            // without conditions become active if they are active now, or if the last import
            // recorded them inactive; a discount recorded active and since turned off in
            // nopCommerce stays off.
            discount.IsActive = isNew ? (!expired && !conditions.Any()) : (conditions.Any() ? (discount.IsActive && !expired) : (!expired && (discount.IsActive || active == false)));

            if (conditions.Any())
            {
                discount.AdminComment += Environment.NewLine + MigrationMessages.DiscountDescrPrefixImportedInactiveBecause + string.Join(MigrationMessages.DiscountDescrConditionSeparator, conditions);
            }

            if (isNew)
            {
                await _discountService.InsertDiscountAsync(discount);
                // The map is written at once with an empty hash, so the link survives if a later
                // step throws. The empty hash also keeps the deleted-discount check above from
                // applying to such a row.
                await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Discount, row.SourceKey, SquarespaceMigrationDefaults.DiscountEntityName, discount.Id, context.Run.Id, true, discount.CouponCode ?? string.Empty, contentHash: string.Empty);
            }
            else
            {
                await _discountService.UpdateDiscountAsync(discount);
            }

            // The warning goes only to new, non-expired discounts; updated rows note their
            // conditions only in the admin comment.
            if (conditions.Any() && isNew && !expired)
            {
                await WarnAsync(context, $"Discount \"{name}\" was imported inactive because: {string.Join(MigrationMessages.DiscountDescrConditionSeparator, conditions)}. Adjust amounts in nopCommerce and activate it manually if appropriate.", SquarespaceEntityType.Discount, row.SourceKey, discount.Id);
            }

            if (discount.DiscountType == DiscountType.AssignedToSkus)
            {
                int missing = 0;

                foreach (string productId in productIds)
                {
                    // The lookup uses the product mappings preloaded in LoadAsync; an id of 0
                    // means the product was not migrated, so it is counted and skipped.
                    int nopProductId = await _services.MapService.GetNopIdAsync(context.StoreId, SquarespaceKey.For(SquarespaceEntityType.Product, productId));

                    if (nopProductId == 0)
                    {
                        missing++;
                        continue;
                    }

                    // The existing-mapping check keeps re-runs from inserting duplicate product
                    // links. Links are only added, never removed, when a product leaves the
                    // selection.
                    if (await _productService.GetDiscountAppliedToProductAsync(nopProductId, discount.Id) == null)
                    {
                        await _productService.InsertDiscountProductMappingAsync(new DiscountProductMapping { DiscountId = discount.Id, EntityId = nopProductId });
                    }
                }

                if (missing > 0)
                {
                    await WarnAsync(context, $"Discount \"{name}\": {missing} restricted product(s) were not imported and were not mapped onto the nopCommerce discount.", SquarespaceEntityType.Discount, row.SourceKey, discount.Id);
                }
            }

            // The active value saved here is what ReadImportedActive returns on the next run, so
            // the activation logic compares against what the import itself last set.
            JsonObject extra = new JsonObject
            {
                [SquarespaceMigrationDefaults.ExtraKeyType] = type,
                [SquarespaceMigrationDefaults.ExtraKeyTrigger] = trigger,
                [SquarespaceMigrationDefaults.ExtraKeyCriteria] = criteria,
                [SquarespaceMigrationDefaults.ExtraKeyCode] = code,
                [SquarespaceMigrationDefaults.ExtraKeyActive] = discount.IsActive
            };

            // CreatedByPlugin keeps the existing map's flag, defaulting to true. The content hash
            // and modifiedOn date saved here feed the next ShouldUpdate check.
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Discount, row.SourceKey, SquarespaceMigrationDefaults.DiscountEntityName, discount.Id, context.Run.Id,
                map?.CreatedByPlugin ?? true, discount.CouponCode ?? string.Empty, extraJson: extra.ToJsonString(), sourceModifiedUtc: SquarespaceJson.Date(json, "modifiedOn"), contentHash: hash);

            return isNew ? LoadResult.Inserted(discount.Id) : LoadResult.Updated(discount.Id);
        }
    }
}
