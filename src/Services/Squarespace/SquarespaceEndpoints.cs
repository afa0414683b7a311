using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

public static class SquarespaceEndpoints
{
    public static string ProductsV2 => "";

    public static string ProductsV11 => "";

    public static string StorePages => "";

    public static string Inventory => "";

    public static string Orders => "";

    public static string Profiles => "";

    public static string Transactions => "";

    public static string Discounts => "";

    public static string Website => "";

    public static string ProductsList => "";

    public static string StorePagesList => "";

    public static string InventoryList => "";

    public static string OrdersList => "";

    public static string ProfilesList => "";

    public static string TransactionsList => "";

    public static string DiscountsList => "";

    /// <summary>The current Products slug — V2 or V1.1 per <see cref="ProductsApiVersion"/>.</summary>
    public static string GetProductsPath(ProductsApiVersion version) =>
        version == ProductsApiVersion.V11 ? ProductsV11 : ProductsV2;

    /// <summary>
    /// Multi-get — comma-separated ids, URL-encoded.
    /// </summary>
    public static string GetProductsByIdsPath(ProductsApiVersion version, IEnumerable<string> ids) =>
        $"{GetProductsPath(version)}?ids=" + string.Join(",", ids.Select(Uri.EscapeDataString));

    /// <summary>Connectivity probe (path, query params, key) for a wizard step.</summary>
    public static (string Path, IDictionary<string, string> Params, string Key) GetProbe(StepRequirement requirement, ProductsApiVersion productsVersion) =>
        requirement switch
        {
            StepRequirement.ProductsApi => (GetProductsPath(productsVersion), null, "products"),
            StepRequirement.InventoryApi => (Inventory, null, "inventory"),
            StepRequirement.OrdersApi => (Orders, null, "orders"),
            StepRequirement.ProfilesApi => (Profiles, null, "profiles"),
            StepRequirement.TransactionsApi => (Transactions, null, "data"),
            StepRequirement.DiscountsApi => (Discounts,
                new Dictionary<string, string> { ["includeUsage"] = "true", ["limit"] = "1" }, "data"),
            _ => (null, null, requirement.ToString())
        };

    /// <summary>Candidate data lists for wizard steps with no fixed endpoint.</summary>
    public static string[] FallbackLists { get; } =
    {
        ProductsList,
        InventoryList,
        OrdersList,
        ProfilesList,
        TransactionsList,
        DiscountsList,
        StorePagesList,
        Website
    };

    /// <summary>Keys that must all be reachable for the Squarespace API migration path.</summary>
    public static StepRequirement[] ApiRequirements { get; } =
    {
        StepRequirement.ProductsApi,
        StepRequirement.InventoryApi,
        StepRequirement.OrdersApi,
        StepRequirement.ProfilesApi,
        StepRequirement.TransactionsApi,
        StepRequirement.DiscountsApi
    };
}
