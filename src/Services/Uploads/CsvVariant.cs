using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
/// Represents one variant (row) of a product.
/// </summary>
public class CsvVariant
{
    /// <summary>
    /// Gets or sets the Squarespace variant identifier.
    /// </summary>
    public string VariantId { get; set; }

    /// <summary>
    /// Gets or sets the SKU.
    /// </summary>
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the price.
    /// </summary>
    public decimal? Price { get; set; }

    /// <summary>
    /// Gets or sets the sale price.
    /// </summary>
    public decimal? SalePrice { get; set; }

    /// <summary>
    /// Gets or sets the discounted flag.
    /// </summary>
    public bool? OnSale { get; set; }

    /// <summary>
    /// Gets or sets the stock indicator ("In Stock" / "Out of Stock" text or a number).
    /// </summary>
    public string Stock { get; set; }

    /// <summary>
    /// Gets the variant option pairs (option name, option selection), e.g. ("Weight", "Ounces").
    /// </summary>
    public IList<(string Name, string Value)> Options { get; } = new List<(string Name, string Value)>();
}
