/*
 * Holds the JSON property names and product type strings that the catalog import reads from
 * Squarespace commerce data, so every reader uses the same keys.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>
/// Keys of the Squarespace commerce JSON read by the catalog import.
/// </summary>
public static class SquarespaceFields
{
    /// <summary>
    /// The same "id" key is used at every level: product, variant and image.
    /// </summary>
    public const string Id = "id";

    public static class Product
    {
        public const string TypeField = "type";
        public const string Variants = "variants";
        public const string Images = "images";
        public const string BasePrice = "basePrice";
        public const string SalePrice = "salePrice";
        public const string OnSale = "onSale";
        public const string Shippable = "shippable";
    }

    public static class Variant
    {
        public const string Attributes = "attributes";
        /// <summary>
        /// Variant attributes have two pairs of keys, name and value, and optionName and
        /// optionValue. Both pairs are kept as constants.
        /// </summary>
        public const string NameField = "name";
        public const string OptionName = "optionName";
        public const string ValueField = "value";
        public const string OptionValue = "optionValue";
    }

    public static class Image
    {
        public const string OrderField = "orderIndex";
    }
}

/// <summary>
/// Squarespace product type values.
/// </summary>
public static class SquarespaceTypes
{
    public const string PhysicalProduct = "PHYSICAL";
    public const string ServiceProduct = "SERVICE";
    public const string GiftCardProduct = "GIFT_CARD";
}
