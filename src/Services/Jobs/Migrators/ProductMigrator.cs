/*
 * Migrates Squarespace products in an extract phase and a load phase. Extraction pages through the
 * products list. List items that lack a variants array are re-read by id before each product is
 * flattened into a parent staging row plus child rows for its variants and images. Loading
 * preloads store page and CSV category mappings, then walks product root rows in batches,
 * preparing each batch before LoadProductAsync runs per row. Run-scoped state lives on the
 * MigrationContext: the reduced chunk size and a name-keyed attribute cache in its Bag, plus the
 * CSV read flag and parsed CSV.
 */
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Media;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Squarespace products. Each product is flattened into a parent staging row
/// with child rows for its variants and images.
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Fallback attribute name that GetProductAttributeAsync uses when it is given a blank name.
    /// </summary>
    public const string GiftCardAmountAttributeName = "Amount";
    /// <summary>
    /// Bag key under which CompleteVariantsAsync remembers the reduced chunk size, so later pages
    /// of the same run start small.
    /// </summary>
    protected const string BagChunkSizeKey = "products:chunk-size";
    /// <summary>
    /// Bag key for the per-run, case-insensitive cache of product attributes by name.
    /// </summary>
    protected const string BagProductAttributesKey = "products:attributes";
    protected const string UrlRecordEntityName = nameof(Product);

    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly IDownloadService _downloadService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTagService _productTagService;
    protected readonly IProductTemplateService _productTemplateService;

    public ProductMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        IDownloadService downloadService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        IProductTemplateService productTemplateService)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _downloadService = downloadService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _productTemplateService = productTemplateService;
    }

    public override MigrationStepType StepType => MigrationStepType.Products;

    /// <summary>
    /// Completes variant data on list products: products (other than gift cards) without a variants array
    /// are re-read by id in chunks. When a chunk is rejected as a bad request, the remaining ids are retried
    /// with the smaller chunk size, which is remembered for the run.
    /// </summary>
    protected async Task<IList<JsonElement>> CompleteVariantsAsync(MigrationContext context, IList<JsonElement> items)
    {
        var settings = context.Settings;
        // Collects ids of products that are not gift cards and whose variants field is absent or
        // not an array; items without an id are dropped, so they can never be completed.
        var missing = items.Where(item =>
                !string.Equals(SquarespaceJson.Str(item, SquarespaceFields.Product.TypeField), SquarespaceTypes.GiftCardProduct, StringComparison.OrdinalIgnoreCase)
                && !(SquarespaceJson.TryGet(item, SquarespaceFields.Product.Variants, out var variants) && variants.ValueKind == JsonValueKind.Array))
            .Select(item => SquarespaceJson.Str(item, SquarespaceFields.Id))
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        if (!missing.Any())
        {
            return items;
        }

        // Uses the chunk size a previous page stored after a bad request, otherwise the default.
        var chunkSize = context.Bag.TryGetValue(BagChunkSizeKey, out var stored) && stored is int size
            ? size
            : SquarespaceMigrationDefaults.GetProductsChunk;

        // Keyed by product id with ordinal comparison; if an id comes back twice, the later copy
        // wins.
        var complete = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        // The offset only advances after a successful request, so a rejected chunk is re-requested
        // from the same offset with the smaller size. For example, were the sizes 50 and 10, a
        // failure on ids 0–49 is followed by a request for ids 0–9.
        for (var offset = 0; offset < missing.Count;)
        {
            var chunk = missing.Skip(offset).Take(chunkSize).ToList();

            try
            {
                var root = await _services.Client.GetJsonAsync(settings,
                    SquarespaceEndpoints.GetProductsByIdsPath(settings.ProductsApiVersion, chunk), null,
                    cancellationToken: context.CancellationToken);

                foreach (var product in SquarespacePagedReader.GetItems(root, SquarespaceEndpoints.ProductsList))
                {
                    var id = SquarespaceJson.Str(product, SquarespaceFields.Id);
                    if (!string.IsNullOrEmpty(id))
                    {
                        complete[id] = product;
                    }
                }

                // Advances by the actual chunk length, which is shorter than chunkSize on the last
                // chunk.
                offset += chunk.Count;
            }
            catch (SquarespaceApiException ex) when (ex.IsBadRequest && chunkSize > SquarespaceMigrationDefaults.GetProductsSmallChunk)
            {
                // The catch filter only matches while chunkSize is above the small size, so the
                // shrink happens at most once per run; a bad request at the small size propagates
                // to the caller.
                chunkSize = SquarespaceMigrationDefaults.GetProductsSmallChunk;
                context.Bag[BagChunkSizeKey] = chunkSize;
                await LogAsync(context, MigrationLogLevel.Warning, $"Product id batch too heavy; retrying with smaller chunks ({chunkSize}): {ex.Message}");
            }
        }

        // The info message is logged only when the key is newly added, so it appears once per
        // context however many pages needed completion.
        if (context.WarnedOnce.Add("products:completed"))
        {
            await LogAsync(context, MigrationLogLevel.Info, "This import is large: the product list omits variant data, which was completed in smaller batches.");
        }

        // Preserves the original order and count. Items with no fetched copy, gift cards and items
        // without an id are returned unchanged. A null id becomes an empty key, which never
        // matches because empty ids are never stored.
        return items.Select(item => complete.TryGetValue(SquarespaceJson.Str(item, SquarespaceFields.Id) ?? string.Empty, out var full) ? full : item).ToList();
    }

    protected Task<IList<MigrationStaging>> FlattenProductAsync(MigrationContext context, JsonElement product, int position)
    {
        var id = SquarespaceJson.Str(product, SquarespaceFields.Id);
        var rows = new List<MigrationStaging>();
        // A product without an id yields no rows at all, so its variants and images are skipped
        // too.
        if (string.IsNullOrEmpty(id))
        {
            return Task.FromResult<IList<MigrationStaging>>(rows);
        }

        var parentKey = SquarespaceKey.For(SquarespaceEntityType.Product, id);
        // The parent row carries the full raw product JSON, variants and images included, and has
        // no parent key.
        rows.Add(NewRow(context, SquarespaceEntityType.Product, parentKey, null, position, product.GetRawText()));

        // Variant positions count only variants that have an id, because the counter advances
        // inside the check.
        var variantPosition = 0;
        foreach (var variant in SquarespaceJson.Nodes(product, SquarespaceFields.Product.Variants))
        {
            var variantId = SquarespaceJson.Str(variant, SquarespaceFields.Id);
            if (!string.IsNullOrEmpty(variantId))
            {
                rows.Add(NewRow(context, SquarespaceEntityType.ProductVariant, SquarespaceKey.For(SquarespaceEntityType.ProductVariant, variantId), parentKey, variantPosition++, variant.GetRawText()));
            }
        }

        // Image positions fall back to the index among all images, including those without an id,
        // because the counter advances outside the check. For example, with images [no id, A
        // without an order field], A gets position 1.
        var imagePosition = 0;
        foreach (var image in SquarespaceJson.Nodes(product, SquarespaceFields.Product.Images))
        {
            var imageId = SquarespaceJson.Str(image, SquarespaceFields.Id);
            if (!string.IsNullOrEmpty(imageId))
            {
                rows.Add(NewRow(context, SquarespaceEntityType.ProductImage, SquarespaceKey.For(SquarespaceEntityType.ProductImage, imageId), parentKey,
                    SquarespaceJson.Int(image, SquarespaceFields.Image.OrderField) ?? imagePosition, image.GetRawText()));
            }

            imagePosition++;
        }

        return Task.FromResult<IList<MigrationStaging>>(rows);
    }

    /// <summary>
    /// Pre-resolves what a batch touches: the uploaded products CSV is read once per run, and the
    /// product, variant and image mappings of the batch are fetched in one query.
    /// </summary>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        // The flag is set before reading, so a failed read is not retried later in the run. On a
        // data or IO error the previous Csv value is left as is, while any other exception
        // propagates.
        if (!context.CsvRead)
        {
            context.CsvRead = true;
            try
            {
                context.Csv = _services.UploadedFileService.ReadProductsCsv(context.StoreId);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                await WarnAsync(context, $"Could not read the uploaded products CSV: {ex.Message}");
            }
        }

        // Gathers the product key, a key per variant and an image key per image, so the batch's
        // mappings are fetched in a single MapService call.
        var keys = new List<string>();
        foreach (var row in batch)
        {
            keys.Add(row.SourceKey);
            var json = SquarespaceJson.Parse(row.Json);
            keys.AddRange(SquarespaceJson.Nodes(json, SquarespaceFields.Product.Variants).Select(variant => SquarespaceKey.For(SquarespaceEntityType.ProductVariant, SquarespaceJson.Str(variant, SquarespaceFields.Id))));
            keys.AddRange(SquarespaceJson.Nodes(json, SquarespaceFields.Product.Images).Select(image => GetImageKey(SquarespaceKey.Id(row.SourceKey), SquarespaceJson.Str(image, SquarespaceFields.Id))));
        }

        await _services.MapService.GetManyAsync(context.StoreId, keys);
    }

    protected async Task<ProductAttribute> GetProductAttributeAsync(MigrationContext context, string name)
    {
        var attributes = await context.GetOrAddAsync(BagProductAttributesKey,
            () => Task.FromResult(new Dictionary<string, ProductAttribute>(StringComparer.OrdinalIgnoreCase)));

        // Blank names fall back to the gift card amount name. Others are trimmed and capped at 400
        // characters, so " Size " and "size" resolve to the same cached attribute.
        name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(name) ? GiftCardAmountAttributeName : name.Trim(), 400);

        if (attributes.TryGetValue(name, out var attribute))
        {
            return attribute;
        }

        var list = await _productAttributeService.GetAllProductAttributesAsync(name, 0, int.MaxValue);
        // The service results are narrowed to an exact, case-insensitive name match; when there is
        // none, a new attribute with an empty description is inserted.
        var attributeByName = list.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

        if (attributeByName is null)
        {
            attributeByName = new ProductAttribute { Name = name, Description = string.Empty };
            await _productAttributeService.InsertProductAttributeAsync(attributeByName);
        }

        // Caches both found and newly inserted attributes, so each name hits the service at most
        // once per run.
        attributes[name] = attributeByName;
        return attributeByName;
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;
        // CompleteVariantsAsync is passed as the page preparation step and FlattenProductAsync as
        // the per-item flattener; the returned count is handed to EndExtractAsync.
        var count = await ExtractPagedAsync(context, SquarespaceEndpoints.GetProductsPath(settings.ProductsApiVersion), MigrationSettingsService.BuildProductsQuery(settings),
            SquarespaceEndpoints.ProductsList, (product, position) => FlattenProductAsync(context, product, position), preparePage: items => CompleteVariantsAsync(context, items));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Store page and CSV category mappings are preloaded once for the whole load rather than
        // per batch.
        await _services.MapService.PreloadAsync(context.StoreId, SquarespaceEntityType.StorePage);
        await _services.MapService.PreloadAsync(context.StoreId, SquarespaceEntityType.CsvCategory);

        // Only Product root rows are iterated; each batch is prepared before its rows are passed
        // to LoadProductAsync.
        await LoadRootsAsync(context, [SquarespaceEntityType.Product], SquarespaceMigrationDefaults.LoadBatchProducts,
            batch => PrepareBatchAsync(context, batch), (row, json) => LoadProductAsync(context, row, json));
    }

    /// <summary>
    /// Returns the rounded effective price and an old price, which is zero when no sale applies.
    /// For example, base 20 with sale 15 and onSale true gives (15, 20); a sale of 25, or onSale
    /// false, gives (20, 0).
    /// </summary>
    public static (decimal Price, decimal OldPrice) GetPrice(JsonElement pricing)
    {
        var basePrice = SquarespaceJson.Money(pricing, SquarespaceFields.Product.BasePrice);
        var salePrice = SquarespaceJson.MoneyN(pricing, SquarespaceFields.Product.SalePrice);

        // The effective price is the sale price when a sale is actually active; otherwise the base price.
        if (SquarespaceJson.Bool(pricing, SquarespaceFields.Product.OnSale, false) && salePrice is > decimal.Zero && salePrice < basePrice)
        {
            return (MoneyHelper.Round(salePrice.Value), MoneyHelper.Round(basePrice));
        }

        return (MoneyHelper.Round(basePrice), decimal.Zero);
    }

    public static string GetProductType(JsonElement json)
    {
        // The type is trimmed and upper-cased with invariant rules before it is compared.
        var type = SquarespaceJson.Str(json, SquarespaceFields.Product.TypeField)?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(type))
        {
            return type == SquarespaceTypes.PhysicalProduct ? SquarespaceTypes.PhysicalProduct : type;
        }

        // Without a type field, the shippable flag decides between a physical and a service
        // product.
        return SquarespaceJson.Bool(json, SquarespaceFields.Product.Shippable)
            ? SquarespaceTypes.PhysicalProduct
            : SquarespaceTypes.ServiceProduct;
    }

    /// <summary>
    /// Reads variant options in either of two shapes, keeping source order and dropping pairs whose
    /// name or value is blank after single-lining; any other JSON kind, or a missing field, yields
    /// an empty list.
    /// </summary>
    public static IList<(string Name, string Value)> GetVariantAttributes(JsonElement variant)
    {
        if (!SquarespaceJson.TryGet(variant, SquarespaceFields.Variant.Attributes, out var attributes))
        {
            return [];
        }

        // Object shape: each property is a pair, and non-string values use their raw JSON text, so
        // {"Size":"M","Qty":2} gives (Size, M) and (Qty, 2).
        if (attributes.ValueKind == JsonValueKind.Object)
        {
            return attributes.EnumerateObject()
                .Select(property => (Name: HtmlHelper.SingleLine(property.Name),
                    Value: HtmlHelper.SingleLine(property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText())))
                .Where(item => !string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Value))
                .ToList();
        }

        if (attributes.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Array shape: each element supplies its name from the name field or the option name, and
        // its value from the value field or the option value.
        return attributes.EnumerateArray()
            .Select(item => (Name: HtmlHelper.SingleLine(SquarespaceJson.StrAny(item, SquarespaceFields.Variant.NameField, SquarespaceFields.Variant.OptionName)),
                Value: HtmlHelper.SingleLine(SquarespaceJson.StrAny(item, SquarespaceFields.Variant.ValueField, SquarespaceFields.Variant.OptionValue))))
            .Where(item => !string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Value))
            .ToList();
    }
}
