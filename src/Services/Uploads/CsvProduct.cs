using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
/// Represents one product spanning one or more variant rows.
/// </summary>
public class CsvProduct
{
    /// <summary>
    /// Gets or sets the stable action product identifier.
    /// </summary>
    public string ProductId { get; set; }

    /// <summary>
    /// Gets or sets the product type: physical, digital, or service.
    /// </summary>
    public string ProductType { get; set; }

    /// <summary>
    /// Gets or sets the product page (collection) slug, e.g. "geekbench".
    /// </summary>
    public string ProductPageSlug { get; set; }

    /// <summary>
    /// Gets or sets the product URL slug, e.g. "leg3".
    /// </summary>
    public string ProductUrlSlug { get; set; }

    /// <summary>
    /// Gets or sets the display title.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the visibility flag.
    /// </summary>
    public bool? Visible { get; set; }

    /// <summary>
    /// Gets the category assignments as slash-rooted paths (lower-cased subcategories, e.g. ["/shop/widgets"]).
    /// </summary>
    public IList<string> Categories { get; } = new List<string>();

    /// <summary>
    /// Gets the tags/labels.
    /// </summary>
    public IList<string> Tags { get; } = new List<string>();

    /// <summary>
    /// Gets the additional image URLs (one per detail-view picture).
    /// </summary>
    public IList<string> ImageUrls { get; } = new List<string>();

    /// <summary>
    /// Gets the variants of this product.
    /// </summary>
    public IList<CsvVariant> Variants { get; } = new List<CsvVariant>();
}
