/*
 * Writes the records that hang off a migrated product: pictures and their product links, stock for
 * single-variant items, and category links. It also removes variant combinations and options that
 * no longer exist in the source. Every picture it creates is recorded in the migration map with
 * the product as parent. Removal only touches records whose map names this product as parent, so
 * hand-made pictures and combinations stay. All methods use product.Id, so the product must be
 * saved first.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
	/// <summary>
	/// Works in three passes. The first collects images that have both an id and a URL and looks up
	/// their maps. The second reuses a mapped picture whose stored URL is unchanged and queues the
	/// rest for one batch download. The third, in position order, inserts or replaces pictures and
	/// their product links.
	/// </summary>
	protected async Task<IDictionary<string, int>> SaveImagesAsync(MigrationContext context, Product product, string productId, IList<JsonElement> images)
	{
		SquarespaceMigrationSettings settings = context.Settings;
		Dictionary<string, int> pictures = new Dictionary<string, int>(StringComparer.Ordinal);

		if (!settings.DownloadImages)
			return pictures;

		HashSet<string> squarespaceKeys = new HashSet<string>(StringComparer.Ordinal);
		List<(string SquarespaceKey, JsonElement Json, string Url, int Position, MigrationMap Existing)> list = new();
		// Position is the 1-based index among all images, including those skipped for lacking an
		// id or URL; an explicit orderIndex overrides it.
		int position = 0;

		foreach (JsonElement image in images)
		{
			string id = SquarespaceJson.Str(image, "id");
			string url = SquarespaceJson.StrAny(image, "fullResolutionUrl", "socialUrl", "canonicalUrl", "url");
			position++;

			if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(url))
			{
				string key = GetImageKey(productId, id);
				squarespaceKeys.Add(key);
				list.Add((key, image, url, SquarespaceJson.Int(image, "orderIndex") ?? position,
					await _services.MapService.GetAsync(context.StoreId, key)));
			}
		}

		List<(string Url, string Format)> toDownload = new();

		foreach ((string SquarespaceKey, JsonElement Json, string Url, int Position, MigrationMap Existing) image in list)
		{
			Picture picture = image.Existing == null ? null : await _services.PictureService.GetPictureByIdAsync(image.Existing.NopEntityId);

			// The map's ExtraJson holds the source URL, so a changed URL forces a re-download even
			// when the picture still exists.
			if (picture == null || image.Existing.ExtraJson != image.Url)
				toDownload.Add((image.Url, GetLargestFormat(image.Json)));
			else
				pictures[image.SquarespaceKey] = picture.Id;
		}

		// Download results are keyed by URL, and the downloader is not called at all when nothing
		// is queued.
		IDictionary<string, (byte[] Bytes, string Title, string Description)> downloads = toDownload.Any()
			? await DownloadImagesAsync(context, toDownload)
			: new Dictionary<string, (byte[], string, string)>();

		IList<ProductPicture> existingPictures = await _productService.GetProductPicturesByProductIdAsync(product.Id);

		foreach ((string SquarespaceKey, JsonElement Json, string Url, int Position, MigrationMap Existing) image in list.OrderBy(item => item.Position))
		{
			string alt = HtmlHelper.SingleLine(SquarespaceJson.StrAny(image.Json, "alttext", "caption", "altText") ?? product.Name);

			if (!pictures.TryGetValue(image.SquarespaceKey, out int pictureId))
			{
				(byte[] Bytes, string Title, string Description) download = downloads.TryGetValue(image.Url, out var downloaded) ? downloaded : (null, null, "Image downloader did not return this image.");

				// An image missing from the results gets a null payload with a fixed reason, and
				// it is warned about and skipped.
				if (download.Bytes == null)
				{
					await WarnAsync(context, $"Could not download image {image.Url} for product {product.Name}. {download.Description}",
						SquarespaceEntityType.ProductImage, image.SquarespaceKey, product.Id);
					continue;
				}

				Picture picture;
				try
				{
					// A stale picture that still exists is updated in place, which keeps its id
					// and its product links.
					Picture existingPicture = image.Existing == null ? null : await _services.PictureService.GetPictureByIdAsync(image.Existing.NopEntityId);
					picture = existingPicture == null
						? await InsertPictureAsync(download.Bytes, download.Title, product.Name, alt)
						: await UpdatePictureAsync(existingPicture, download.Bytes, download.Title, product.Name, alt);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					await WarnAsync(context, $"Could not save image {image.Url} for product {product.Name}. {exception.Message}",
						SquarespaceEntityType.ProductImage, image.SquarespaceKey, product.Id);
					continue;
				}

				pictureId = picture.Id;
				pictures[image.SquarespaceKey] = pictureId;
				// Storing the URL in ExtraJson lets the next run spot a changed image.
				await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.ProductImage, image.SquarespaceKey, nameof(Picture),
					pictureId, context.Run.Id, true, parentNopEntityId: product.Id, extraJson: image.Url);
			}

			// Links are matched by picture id; an existing link only has its display order
			// corrected.
			ProductPicture productPicture = existingPictures.FirstOrDefault(item => item.PictureId == pictureId);

			if (productPicture == null)
				await _productService.InsertProductPictureAsync(new ProductPicture
				{
					ProductId = product.Id, PictureId = pictureId, DisplayOrder = image.Position
				});
			else if (productPicture.DisplayOrder != image.Position)
			{
				productPicture.DisplayOrder = image.Position;
				await _productService.UpdateProductPictureAsync(productPicture);
			}
		}

		// A leftover link is removed, with its picture and map, only when the picture is mapped as
		// this product's image and its source key is absent from the current JSON. An image whose
		// download failed this run keeps its old picture, because its key is still in
		// squarespaceKeys.
		if (settings.RemoveMissingPictures)
		{
			HashSet<int> current = pictures.Values.ToHashSet();

			foreach (ProductPicture productPicture in existingPictures.Where(item => !current.Contains(item.PictureId)))
			{
				MigrationMap pictureMap = await _services.MapService.GetByNopIdAsync(context.StoreId,
					SquarespaceEntityType.ProductImage, productPicture.PictureId, nameof(Picture));

				if (pictureMap != null && pictureMap.ParentNopEntityId == product.Id && !squarespaceKeys.Contains(pictureMap.SourceKey))
				{
					await _productService.DeleteProductPictureAsync(productPicture);

					Picture picture = await _services.PictureService.GetPictureByIdAsync(productPicture.PictureId);

					if (picture != null)
						await _services.PictureService.DeletePictureAsync(picture);

					await _services.MapService.DeleteAsync(pictureMap);
				}
			}
		}

		return pictures;
	}

	/// <summary>
	/// Deletes combinations not in savedCombinationIds and attribute mappings not in
	/// keptMappingIds. It only does so when their map names this product as parent, and for
	/// combinations only when the source key is not in variantKeys. The total of both kinds is
	/// logged once.
	/// </summary>
	protected async Task RemoveDeletedVariantsAsync(MigrationContext context, Product product, ISet<string> variantKeys, ISet<int> savedCombinationIds, ISet<int> keptMappingIds)
	{
		int removed = 0;

		IList<ProductAttributeCombination> combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

		foreach (ProductAttributeCombination combination in combinations.ToList())
			if (!savedCombinationIds.Contains(combination.Id))
			{
				MigrationMap variantMap = await _services.MapService.GetByNopIdAsync(context.StoreId,
					SquarespaceEntityType.ProductVariant, combination.Id, nameof(ProductAttributeCombination));

				if (variantMap != null && variantMap.ParentNopEntityId == product.Id && !variantKeys.Contains(variantMap.SourceKey))
				{
					await _productAttributeService.DeleteProductAttributeCombinationAsync(combination);
					await _services.MapService.DeleteAsync(variantMap);
					removed++;
				}
			}

		IList<ProductAttributeMapping> mappings = await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id);

		foreach (ProductAttributeMapping mapping in mappings.ToList())
			if (!keptMappingIds.Contains(mapping.Id))
			{
				MigrationMap optionMap = await _services.MapService.GetByNopIdAsync(context.StoreId,
					SquarespaceEntityType.ProductOption, mapping.Id, nameof(ProductAttribute));

				if (optionMap != null && optionMap.ParentNopEntityId == product.Id)
				{
					await _productAttributeService.DeleteProductAttributeMappingAsync(mapping);
					await _services.MapService.DeleteAsync(optionMap);
					removed++;
				}
			}

		if (removed > 0)
			await LogAsync(context, MigrationLogLevel.Info, $"{removed} Squarespace Variant(s) that no longer exist were archived for product {product.Name}.",
				entityType: SquarespaceEntityType.Product, nopEntityId: product.Id);
	}

	/// <summary>
	/// Only acts when stock is managed per product. The new quantity is the variant's
	/// stock.quantity, or 0 without a variant object. A history entry records the change, so going
	/// from 10 to 4 logs -6 with a resulting quantity of 4. The product is not saved here.
	/// </summary>
	protected async Task SaveSingleStockAsync(Product product, JsonElement variant)
	{
		if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
			return;

		int quantity = product.StockQuantity;
		product.StockQuantity = variant.ValueKind == JsonValueKind.Object ? SquarespaceJson.Int(variant, "stock.quantity") ?? 0 : 0;

		if (product.StockQuantity != quantity)
			await _productService.AddStockQuantityHistoryEntryAsync(product, product.StockQuantity - quantity, product.StockQuantity, product.WarehouseId, "Squarespace migration");
	}

	/// <summary>
	/// Builds the wanted category ids: the mapped store page at display order 0, then the CSV
	/// categories in order from 1. Links are never removed. Missing links are inserted, and under
	/// the overwrite setting existing display orders are corrected.
	/// </summary>
	protected async Task SaveCategoriesAsync(MigrationContext context, Product product, JsonElement json, CsvProduct csvProduct)
	{
		SquarespaceMigrationSettings settings = context.Settings;
		Dictionary<int, int> wanted = new();

		string sourceCategoryId = SquarespaceJson.Str(json, "storePageId");
		MigrationMap category = string.IsNullOrEmpty(sourceCategoryId) ? null : await _services.MapService.GetAsync(context.StoreId, SquarespaceKey.For("storePage", sourceCategoryId));

		// The store-page map counts only when the page was mapped to a Category.
		if (category?.NopEntityName == nameof(Category) && category.NopEntityId > 0)
			wanted[category.NopEntityId] = 0;

		if (csvProduct != null)
		{
			string pageSlug = csvProduct.ProductPageSlug ?? string.Empty;
			int position = 1;

			foreach (string path in csvProduct.Categories)
			{
				// The CSV key joins the page slug and the category path directly, so "shop" and
				// "/mugs" give "shop/mugs".
				int nopId = await _services.MapService.GetNopIdAsync(context.StoreId, SquarespaceKey.StagingKey(SquarespaceKey.For("csvCategory", pageSlug + path)));

				// Position advances only for accepted ids, so display orders stay contiguous.
				if (nopId > 0 && !wanted.ContainsKey(nopId))
				{
					wanted[nopId] = position;
					position++;
				}
			}
		}

		// With no wanted categories, the product's existing links are left untouched.
		if (!wanted.Any())
			return;

		IList<ProductCategory> existing = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, true);

		foreach (var (categoryId, position) in wanted)
		{
			ProductCategory item = existing.FirstOrDefault(item => item.CategoryId == categoryId);

			if (item == null)
				await _categoryService.InsertProductCategoryAsync(new ProductCategory
				{
					ProductId = product.Id, CategoryId = categoryId, DisplayOrder = position, IsFeaturedProduct = false
				});
			else if (settings.OverwriteAdminEditableFields && item.DisplayOrder != position)
			{
				item.DisplayOrder = position;
				await _categoryService.UpdateProductCategoryAsync(item);
			}
		}
	}
}
