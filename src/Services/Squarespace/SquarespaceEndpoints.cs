/*
 * Holds relative Squarespace Commerce API paths and the JSON property names under which each
 * endpoint returns its records. Each path property has a matching list-name property. Helper
 * methods pick the products path by API version, build a comma-joined multi-get path, and map each
 * wizard step requirement to a probe tuple of path, optional query parameters and response key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>
/// Has no mutable fields. The two array properties are built once when the type initializes, so
/// every caller shares the same array instance.
/// </summary>
public static class SquarespaceEndpoints
{
    /// <summary>
    /// GetProductsPath returns the V1.1 path only for ProductsApiVersion.V11 and the V2 path for
    /// any other value.
    /// </summary>
    public static string ProductsV2 => "v2/commerce/products";

    public static string ProductsV11 => "1.1/commerce/products";

    public static string StorePages => "1.0/commerce/store_pages";

    public static string Inventory => "1.0/commerce/inventory";

    public static string Orders => "1.0/commerce/orders";

    public static string Profiles => "1.0/profiles";

    public static string Transactions => "1.0/commerce/transactions";

    public static string Discounts => "1.0/commerce/discounts";

    /// <summary>
    /// The probe map never uses this path, but FallbackLists includes it alongside the list names.
    /// </summary>
    public static string Website => "1.0/authorization/website";

    /// <summary>
    /// List names are response property keys rather than paths; for example, a products response
    /// carries its items under "products".
    /// </summary>
    public static string ProductsList => "products";

    public static string StorePagesList => "storePages";

    public static string InventoryList => "inventory";

    /// <summary>
    /// Orders responses keep their records under "result" rather than "orders", and the orders
    /// probe reads the same key.
    /// </summary>
    public static string OrdersList => "result";

    public static string ProfilesList => "profiles";

    public static string TransactionsList => "documents";

    /// <summary>
    /// The discounts probe reads "data" rather than this key, and sends includeUsage=true and
    /// limit=1.
    /// </summary>
    public static string DiscountsList => "discounts";

    /// <summary>The current Products slug — V2 or V1.1 per <see cref="ProductsApiVersion"/>.</summary>
    public static string GetProductsPath(ProductsApiVersion version) =>
        version == ProductsApiVersion.V11 ? ProductsV11 : ProductsV2;

    /// <summary>
    /// Multi-get — comma-separated ids, URL-encoded.
    /// </summary>
    public static string GetProductsByIdsPath(ProductsApiVersion version, IEnumerable<string> ids) =>
        $"{GetProductsPath(version)}/" + string.Join(",", ids.Select(Uri.EscapeDataString));

    /// <summary>Connectivity probe (path, query params, key) for a wizard step.</summary>
    public static (string Path, IDictionary<string, string> Params, string Key) GetProbe(StepRequirement requirement, ProductsApiVersion productsVersion) =>
        requirement switch
        {
            StepRequirement.ProductsApi => (GetProductsPath(productsVersion), null, "products"),
            StepRequirement.InventoryApi => (Inventory, null, "inventory"),
            StepRequirement.OrdersApi => (Orders, null, "result"),
            StepRequirement.ProfilesApi => (Profiles, null, "profiles"),
            StepRequirement.TransactionsApi => (Transactions, null, "documents"),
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
