// Stands in for nopCommerce's catalog domain types (Nop.Core.Domain.Catalog).
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

#region Entities

/// <summary>A product of the catalog.</summary>
public partial class Product : BaseEntity, ILocalizedEntity, ISlugSupported, IStoreMappingSupported, IAclSupported
{
    public int ProductTypeId { get; set; }
    public bool VisibleIndividually { get; set; }
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string FullDescription { get; set; }
    public string AdminComment { get; set; }
    public int ProductTemplateId { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
    public bool AllowCustomerReviews { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public bool IsGiftCard { get; set; }
    public int GiftCardTypeId { get; set; }
    public decimal? OverriddenGiftCardAmount { get; set; }
    public bool IsDownload { get; set; }
    public int DownloadId { get; set; }
    public bool UnlimitedDownloads { get; set; }
    public int MaxNumberOfDownloads { get; set; }
    public int? DownloadExpirationDays { get; set; }
    public int DownloadActivationTypeId { get; set; }
    public int SampleDownloadId { get; set; }
    public bool HasUserAgreement { get; set; }
    public bool IsShipEnabled { get; set; }
    public bool IsTaxExempt { get; set; }
    public int TaxCategoryId { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public bool UseMultipleWarehouses { get; set; }
    public int WarehouseId { get; set; }
    public int StockQuantity { get; set; }
    public bool DisplayStockAvailability { get; set; }
    public bool DisplayStockQuantity { get; set; }
    public int MinStockQuantity { get; set; }
    public int LowStockActivityId { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public int BackorderModeId { get; set; }
    public bool AllowBackInStockSubscriptions { get; set; }
    public int OrderMinimumQuantity { get; set; }
    public int OrderMaximumQuantity { get; set; }
    public bool AllowAddingOnlyExistingAttributeCombinations { get; set; }
    public decimal Price { get; set; }
    public decimal OldPrice { get; set; }
    public decimal ProductCost { get; set; }
    public bool MarkAsNew { get; set; }
    public decimal Weight { get; set; }
    public decimal Length { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public int DisplayOrder { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }

    public GiftCardType GiftCardType
    {
        get => (GiftCardType)GiftCardTypeId;
        set => GiftCardTypeId = (int)value;
    }

    public DownloadActivationType DownloadActivationType
    {
        get => (DownloadActivationType)DownloadActivationTypeId;
        set => DownloadActivationTypeId = (int)value;
    }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public LowStockActivity LowStockActivity
    {
        get => (LowStockActivity)LowStockActivityId;
        set => LowStockActivityId = (int)value;
    }

    public BackorderMode BackorderMode
    {
        get => (BackorderMode)BackorderModeId;
        set => BackorderModeId = (int)value;
    }
}

/// <summary>A category of the catalog.</summary>
public partial class Category : BaseEntity, ILocalizedEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public int CategoryTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public int ParentCategoryId { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A manufacturer of products.</summary>
public partial class Manufacturer : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public int PictureId { get; set; }
}

/// <summary>Links a product to a category.</summary>
public partial class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public bool IsFeaturedProduct { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>Links a product to a picture.</summary>
public partial class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A product attribute (e.g. "Size").</summary>
public partial class ProductAttribute : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
}

/// <summary>Links a product attribute to a product.</summary>
public partial class ProductAttributeMapping : BaseEntity, ILocalizedEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
    public bool IsRequired { get; set; }
    public int AttributeControlTypeId { get; set; }
    public int DisplayOrder { get; set; }

    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }
}

/// <summary>A value of a product attribute mapping.</summary>
public partial class ProductAttributeValue : BaseEntity, ILocalizedEntity
{
    public int ProductAttributeMappingId { get; set; }
    public int AttributeValueTypeId { get; set; }
    public string Name { get; set; }
    public decimal WeightAdjustment { get; set; }
    public bool IsPreSelected { get; set; }
    public int DisplayOrder { get; set; }
    public int ImageSquaresPictureId { get; set; }

    public AttributeValueType AttributeValueType
    {
        get => (AttributeValueType)AttributeValueTypeId;
        set => AttributeValueTypeId = (int)value;
    }
}

/// <summary>Links a product attribute value to a picture.</summary>
public partial class ProductAttributeValuePicture : BaseEntity
{
    public int PictureId { get; set; }
}

/// <summary>A combination of attribute values of a product (a variant).</summary>
public partial class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public int StockQuantity { get; set; }
    public bool AllowOutOfStockOrders { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public decimal? OverriddenPrice { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public int MinStockQuantity { get; set; }
}

/// <summary>Links a product attribute combination to a picture.</summary>
public partial class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }
    public int PictureId { get; set; }
}

/// <summary>A predefined value of a product attribute.</summary>
public partial class PredefinedProductAttributeValue : BaseEntity, ILocalizedEntity
{
}

/// <summary>A product tag.</summary>
public partial class ProductTag : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public string Name { get; set; }
}

/// <summary>Links a product to a product tag.</summary>
public partial class ProductProductTagMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductTagId { get; set; }
}

/// <summary>Links a product to a specification attribute option.</summary>
public partial class ProductSpecificationAttribute : BaseEntity
{
}

/// <summary>A specification attribute.</summary>
public partial class SpecificationAttribute : BaseEntity, ILocalizedEntity
{
}

/// <summary>An option of a specification attribute.</summary>
public partial class SpecificationAttributeOption : BaseEntity, ILocalizedEntity
{
}

/// <summary>A group of specification attributes.</summary>
public partial class SpecificationAttributeGroup : BaseEntity, ILocalizedEntity
{
}

/// <summary>A related product.</summary>
public partial class RelatedProduct : BaseEntity
{
}

/// <summary>A cross-sell product.</summary>
public partial class CrossSellProduct : BaseEntity
{
}

/// <summary>A change of a product's stock quantity.</summary>
public partial class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int WarehouseId { get; set; }
    public int QuantityAdjustment { get; set; }
    public int StockQuantity { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A product template.</summary>
public partial class ProductTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>A category template.</summary>
public partial class CategoryTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}

#endregion

#region Enums

public enum ProductType
{
    SimpleProduct = 5,
    GroupedProduct = 10
}

public enum GiftCardType
{
    Virtual = 0,
    Physical = 1
}

public enum DownloadActivationType
{
    WhenOrderIsPaid = 0,
    Manually = 10
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

public enum LowStockActivity
{
    Nothing = 0,
    DisableBuyButton = 1,
    Unpublish = 2
}

public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1,
    AllowQtyBelow0AndNotifyCustomer = 2
}

/// <summary>
/// Only four control types are named in this stub. nopCommerce's enum also has MultilineTextbox
/// (10), Datepicker (20), FileUpload (30), ColorSquares (40), ImageSquares (45) and
/// ReadonlyCheckboxes (50). A stored id of 10, for example, therefore reads back through
/// AttributeControlType as an unnamed enum value here.
/// </summary>
public enum AttributeControlType
{
    DropdownList = 1,
    RadioList = 2,
    Checkboxes = 3,
    TextBox = 4
}

public enum AttributeValueType
{
    Simple = 0,
    AssociatedToProduct = 10
}

public enum ProductUrlStructureType
{
    Product = 0,
    CategoryProduct = 10,
    ManufacturerProduct = 20
}

#endregion

#region Settings

/// <summary>Catalog settings.</summary>
public partial class CatalogSettings : ISettings
{
    public int DefaultCategoryPageSize { get; set; }
    public string DefaultCategoryPageSizeOptions { get; set; }
    public int ProductUrlStructureTypeId { get; set; }
}

#endregion

#region Defaults

/// <summary>Default values of the catalog settings.</summary>
public static partial class CatalogSettingsDefaults
{
    public static string DefaultCategoryPageSizeOptions => "6, 3, 9";
}

#endregion
