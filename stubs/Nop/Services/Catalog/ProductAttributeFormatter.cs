// Stand-in of nopCommerce's product attribute formatter (Nop.Services.Catalog): the text of an attributes selection.
using System.Net;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

/// <summary>Formats an attributes XML as the lines shown with an order item.</summary>
public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml);
}

public class ProductAttributeFormatter : IProductAttributeFormatter
{
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeFormatter(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    /// <summary>"Attribute: value" for each selected value of the product's attributes, then the gift card info of a gift card.</summary>
    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml)
    {
        ArgumentNullException.ThrowIfNull(product);
        static string Encode(string text) => WebUtility.HtmlEncode(text);
        var lines = new List<string>();

        foreach (var (mappingId, values) in ProductAttributeParser.ParseSelection(attributesXml))
        {
            var mapping = await _productAttributeMappingRepository.GetByIdAsync(mappingId);
            if (mapping == null || mapping.ProductId != product.Id)
                continue;
            var attribute = await _productAttributeRepository.GetByIdAsync(mapping.ProductAttributeId);
            var attributeName = attribute?.Name ?? string.Empty;

            foreach (var value in values)
            {
                var text = value;
                if (int.TryParse(value, out var valueId))
                {
                    var attributeValue = await _productAttributeValueRepository.GetByIdAsync(valueId);
                    if (attributeValue != null && attributeValue.ProductAttributeMappingId == mapping.Id)
                        text = attributeValue.Name;
                }

                // Each value gives a plain "name: value" line. nopCommerce's formatter also shows
                // a value's price adjustment and any quantity the customer entered, and this stub
                // leaves both out.
                lines.Add($"{Encode(attributeName)}: {Encode(text)}");
            }
        }

        if (product.IsGiftCard && ProductAttributeParser.ParseGiftCard(attributesXml) is { } giftCard)
        {
            // These labels are fixed English text here, while nopCommerce builds the gift card
            // lines from localized resources.
            if (!string.IsNullOrEmpty(giftCard.SenderName) || !string.IsNullOrEmpty(giftCard.SenderEmail))
                lines.Add(Encode($"From: {giftCard.SenderName} <{giftCard.SenderEmail}>"));
            if (!string.IsNullOrEmpty(giftCard.RecipientName) || !string.IsNullOrEmpty(giftCard.RecipientEmail))
                lines.Add(Encode($"For: {giftCard.RecipientName} <{giftCard.RecipientEmail}>"));
        }

        return string.Join("<br />", lines);
    }
}
