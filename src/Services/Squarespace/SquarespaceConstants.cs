namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>Squarespace API formats.</summary>
public static class SquarespaceConstants
{
    /// <summary>ISO 8601 UTC date format the API filters take.</summary>
    public const string Iso8601Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
}

/// <summary>Query parameter names of the Squarespace API.</summary>
public static class SquarespaceQueryParameters
{
    public const string Types = "type";
    public const string ModifiedAfter = "modifiedAfter";
    public const string ModifiedBefore = "modifiedBefore";
    public const string FulfillmentStates = "fulfillmentStatus";
}

/// <summary>Query keys the paged reader sets itself.</summary>
public static class SquarespaceMigrationQueryKeys
{
    public const string Cursor = "cursor";
    public const string Offset = "offset";
}

/// <summary>Query parameter values of the Squarespace API.</summary>
public static class SquarespaceQueryValues
{
    public const string Physical = "PHYSICAL";
    public const string Service = "SERVICE";
    public const string GiftCard = "GIFT_CARD";
    public const string Download = "DIGITAL";

    public const string Pending = "PENDING";
    public const string Failed = "FAILED";
    public const string Paid = "PAID";
    public const string Refunded = "REFUNDED";
    public const string Canceled = "CANCELED";
}

/// <summary>Sort values of the Squarespace API.</summary>
public static class SquarespaceOrdering
{
    public const string CreatedAsc = "createdOn";
}

/// <summary>Order fields.</summary>
public static class SquarespaceOrderFields
{
    public const string CreatedOn = "createdOn";
}

/// <summary>Profile fields.</summary>
public static class SquarespaceProfileFields
{
    public const string IsCustomer = "isCustomer";
}

/// <summary>Website fields.</summary>
public static class SquarespaceWebsiteFields
{
    public const string IsWebsiteContributor = "isWebsiteContributor";
}
