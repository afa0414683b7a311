// Stand-in of nopCommerce's product tag service (Nop.Services.Catalog): only the members the plug-in calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Seo;

namespace Nop.Services.Catalog;

/// <summary>Product tags and their links to products.</summary>
public interface IProductTagService
{
    Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId);

    Task UpdateProductTagsAsync(Product product, string[] productTags);
}

public class ProductTagService : IProductTagService
{
    protected readonly IRepository<ProductTag> _productTagRepository;
    protected readonly IRepository<ProductProductTagMapping> _productProductTagMappingRepository;
    protected readonly IUrlRecordService _urlRecordService;

    public ProductTagService(IRepository<ProductTag> productTagRepository,
        IRepository<ProductProductTagMapping> productProductTagMappingRepository,
        IUrlRecordService urlRecordService)
    {
        _productTagRepository = productTagRepository;
        _productProductTagMappingRepository = productProductTagMappingRepository;
        _urlRecordService = urlRecordService;
    }

    public virtual async Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId)
    {
        var tagIds = await _productProductTagMappingRepository.Table
            .Where(m => m.ProductId == productId)
            .Select(m => m.ProductTagId)
            .ToListAsync();
        if (tagIds.Count == 0)
            return new List<ProductTag>();
        return await _productTagRepository.Table.Where(t => tagIds.Contains(t.Id)).OrderBy(t => t.Name).ToListAsync();
    }

    /// <summary>Links the product to exactly these tags (by name, case-insensitive), creating the tags (with their slugs) that don't exist.</summary>
    public virtual async Task UpdateProductTagsAsync(Product product, string[] productTags)
    {
        ArgumentNullException.ThrowIfNull(product);
        var names = (productTags ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var mappings = await _productProductTagMappingRepository.Table.Where(m => m.ProductId == product.Id).ToListAsync();
        var current = await GetAllProductTagsByProductIdAsync(product.Id);

        // links to tags no longer wanted go
        foreach (var tag in current.Where(tag => !names.Contains(tag.Name, StringComparer.OrdinalIgnoreCase)))
            await _productProductTagMappingRepository.DeleteAsync(mappings.Where(m => m.ProductTagId == tag.Id).ToList());

        foreach (var name in names)
        {
            if (current.Any(tag => string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;

            var lowered = name.ToLower();
            var tag = await _productTagRepository.Table.FirstOrDefaultAsync(t => t.Name.ToLower() == lowered);
            if (tag == null)
            {
                tag = new ProductTag { Name = name };
                await _productTagRepository.InsertAsync(tag);
                // The slug is made here only for a tag this call creates. nopCommerce validates
                // and saves the slug of every tag named in the list, including ones that already
                // exist.
                var seName = await _urlRecordService.ValidateSeNameAsync(tag, string.Empty, tag.Name, true);
                await _urlRecordService.SaveSlugAsync(tag, seName, 0);
            }

            await _productProductTagMappingRepository.InsertAsync(new ProductProductTagMapping { ProductId = product.Id, ProductTagId = tag.Id });
        }
    }
}
