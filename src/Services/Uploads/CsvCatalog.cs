using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
/// Represents the entire parsed CSV file (all product records).
/// </summary>
public class CsvCatalog
{
    /// <summary>
    /// Gets the products.
    /// </summary>
    public IList<CsvProduct> Products { get; } = new List<CsvProduct>();

    /// <summary>
    /// Gets a product by its action product ID.
    /// </summary>
    public IDictionary<string, CsvProduct> ByProductId { get; } = new Dictionary<string, CsvProduct>(StringComparer.Ordinal);

    /// <summary>
    /// Gets a product by its actual page-slug + url-slug combination.
    /// </summary>
    public IDictionary<(string PageSlug, string UrlSlug), CsvProduct> ByPageAndUrl { get; } = new Dictionary<(string, string), CsvProduct>();

    /// <summary>
    /// Gets rows that could not be interpreted.
    /// </summary>
    public IList<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// Gets the total number of variant rows across all products.
    /// </summary>
    public int VariantCount => Products.Sum(product => Math.Max(1, product.Variants.Count));

    /// <summary>
    /// Gets a flattened list of distinct category paths across all products.
    /// </summary>
    public IList<(string PageSlug, string Path)> Categories => Products
        .SelectMany(product => product.Categories.Select(path => (product.ProductPageSlug ?? string.Empty, Path: path)))
        .Distinct()
        .ToList();

    /// <summary>
    /// Attempts to find a product by product ID, falling back to page slug + url slug match.
    /// </summary>
    public CsvProduct Find(string productId, string pageSlug, string urlSlug)
    {
        if (!string.IsNullOrEmpty(productId) && ByProductId.TryGetValue(productId, out var byId))
            return byId;

        if (!string.IsNullOrEmpty(urlSlug))
        {
            var key = ((pageSlug ?? string.Empty).ToLowerInvariant(), urlSlug.ToLowerInvariant());

            if (ByPageAndUrl.TryGetValue(key, out var byKey))
                return byKey;
        }

        // Last resort: match on url slug alone
        if (!string.IsNullOrEmpty(urlSlug))
            return ByPageAndUrl.FirstOrDefault(item => item.Key.UrlSlug == urlSlug.ToLowerInvariant()).Value;

        return null;
    }
}
