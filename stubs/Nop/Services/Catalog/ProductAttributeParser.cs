// Stand-in of nopCommerce's product attribute parser (Nop.Services.Catalog): reads and writes the attributes XML
// of cart items, order items and attribute combinations.
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;

namespace Nop.Services.Catalog;

/// <summary>The attributes XML: selected values per attribute mapping and the gift card info.</summary>
public interface IProductAttributeParser
{
    string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null);

    IList<string> ParseValues(string attributesXml, int productAttributeMappingId);

    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);

    string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail,
        string senderName, string senderEmail, string giftCardMessage);
}

public class ProductAttributeParser : IProductAttributeParser
{
    protected const string RootElement = "Attributes";
    protected const string AttributeElement = "ProductAttribute";
    protected const string ValueElement = "ProductAttributeValue";
    protected const string GiftCardElement = "GiftCardInfo";

    protected readonly IProductAttributeService _productAttributeService;

    public ProductAttributeParser(IProductAttributeService productAttributeService)
    {
        _productAttributeService = productAttributeService;
    }

    /// <summary>Adds a selected value (with its quantity, when given) of an attribute mapping.</summary>
    public virtual string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null)
    {
        ArgumentNullException.ThrowIfNull(productAttributeMapping);
        var root = Load(attributesXml);
        var attribute = root.Elements(AttributeElement)
            .FirstOrDefault(e => (string)e.Attribute("ID") == productAttributeMapping.Id.ToString());
        if (attribute == null)
        {
            attribute = new XElement(AttributeElement, new XAttribute("ID", productAttributeMapping.Id));
            root.Add(attribute);
        }

        var valueElement = new XElement(ValueElement, new XElement("Value", value ?? string.Empty));
        if (quantity.HasValue && quantity.Value > 1)
            valueElement.Add(new XElement("Quantity", quantity.Value));
        attribute.Add(valueElement);
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The selected values of one attribute mapping.</summary>
    public virtual IList<string> ParseValues(string attributesXml, int productAttributeMappingId) =>
        ParseSelection(attributesXml).TryGetValue(productAttributeMappingId, out var values) ? values : new List<string>();

    /// <summary>The product's combination whose selection is the same as the given one.</summary>
    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        ArgumentNullException.ThrowIfNull(product);
        var wanted = ParseSelection(attributesXml);
        if (wanted.Count == 0)
            return null;

        // Every attribute mapping in the XML counts toward the match, with quantities left out.
        // nopCommerce's parser ignores non-combinable attributes, such as text inputs, by default.
        // So a selection that carries one finds no combination in this stub, though it would in
        // nopCommerce.
        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
            if (SameSelection(wanted, ParseSelection(combination.AttributesXml)))
                return combination;

        return null;
    }

    /// <summary>Sets the gift card info (recipient, sender, message) of the selection.</summary>
    public virtual string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail,
        string senderName, string senderEmail, string giftCardMessage)
    {
        var root = Load(attributesXml);
        root.Elements(GiftCardElement).Remove();
        root.Add(new XElement(GiftCardElement,
            new XElement("RecipientName", recipientName ?? string.Empty),
            new XElement("RecipientEmail", recipientEmail ?? string.Empty),
            new XElement("SenderName", senderName ?? string.Empty),
            new XElement("SenderEmail", senderEmail ?? string.Empty),
            new XElement("Message", giftCardMessage ?? string.Empty)));
        return root.ToString(SaveOptions.DisableFormatting);
    }

    #region Utilities

    /// <summary>The root element of the attributes XML (a new one when the XML is empty or not readable).</summary>
    protected internal static XElement Load(string attributesXml)
    {
        if (!string.IsNullOrWhiteSpace(attributesXml))
        {
            try
            {
                var root = XElement.Parse(attributesXml);
                if (root.Name == RootElement)
                    return root;
            }
            catch (System.Xml.XmlException)
            {
            }
        }

        return new XElement(RootElement);
    }

    /// <summary>Selected values by attribute mapping id, in their order.</summary>
    protected internal static Dictionary<int, List<string>> ParseSelection(string attributesXml)
    {
        var selection = new Dictionary<int, List<string>>();
        foreach (var attribute in Load(attributesXml).Elements(AttributeElement))
        {
            if (!int.TryParse((string)attribute.Attribute("ID"), out var mappingId))
                continue;
            if (!selection.TryGetValue(mappingId, out var values))
                selection[mappingId] = values = new List<string>();
            values.AddRange(attribute.Elements(ValueElement).Select(v => ((string)v.Element("Value") ?? string.Empty).Trim()));
        }

        return selection;
    }

    /// <summary>The gift card info of the selection, or null when it has none.</summary>
    protected internal static (string RecipientName, string RecipientEmail, string SenderName, string SenderEmail, string Message)? ParseGiftCard(string attributesXml)
    {
        var giftCard = Load(attributesXml).Element(GiftCardElement);
        if (giftCard == null)
            return null;
        return ((string)giftCard.Element("RecipientName"), (string)giftCard.Element("RecipientEmail"),
            (string)giftCard.Element("SenderName"), (string)giftCard.Element("SenderEmail"), (string)giftCard.Element("Message"));
    }

    protected static bool SameSelection(Dictionary<int, List<string>> first, Dictionary<int, List<string>> second)
    {
        if (first.Count != second.Count)
            return false;
        foreach (var (mappingId, values) in first)
        {
            if (!second.TryGetValue(mappingId, out var other))
                return false;
            if (!values.OrderBy(v => v, StringComparer.Ordinal).SequenceEqual(other.OrderBy(v => v, StringComparer.Ordinal), StringComparer.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    #endregion
}
