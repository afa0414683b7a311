/*
 * Declares the option, status, type and kind enumerations of the migration domain, each member
 * with an explicit number.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

public enum ContentImagesMode
{
    /// <summary>
    /// Being zero, Keep is the value of default(ContentImagesMode) and of any unassigned field of
    /// this type.
    /// </summary>
    Keep = 0,
    Download = 10,
}

public enum MatchExistingProductsBy
{
    None = 0,
    Sku = 10,
    Slug = 20,
}

public enum MigrationLogLevel
{
    /// <summary>
    /// Values rise with severity, from Debug at 5 to Error at 30, so a numeric comparison such as
    /// level &gt;= Warning ranks entries by severity.
    /// </summary>
    Debug = 5,
    Info = 10,
    Warning = 20,
    Error = 30,
}

public enum MigrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20,
}

public enum MigrationRunMode
{
    /// <summary>
    /// Preview is zero, so default(MigrationRunMode) and an unassigned field of this type mean
    /// Preview.
    /// </summary>
    Preview = 0,
    Import = 10,
    Undo = 20,
    Clear = 30,
}

public enum MigrationRunStatus
{
    /// <summary>
    /// Created is zero, so default(MigrationRunStatus) is Created.
    /// </summary>
    Created = 0,
    Running = 10,
    Paused = 20,
    Completed = 30,
    CompletedWithErrors = 40,
    Failed = 50,
    Cancelled = 60,
    Interrupted = 70,
}

public enum MigrationStepStatus
{
    Pending = 0,
    Extracting = 10,
    Extracted = 20,
    Loading = 30,
    Completed = 40,
    CompletedWithErrors = 50,
    Failed = 60,
    Skipped = 70,
    Cancelled = 80,
}

/// <summary>
/// No member is zero, so default(MigrationStepType) is a value that names no step.
/// </summary>
public enum MigrationStepType
{
    Site = 1,
    Categories = 2,
    Products = 3,
    Inventory = 4,
    Customers = 5,
    Discounts = 6,
    Orders = 7,
    Pages = 8,
    Posts = 9,
    Redirects = 10,

    /// <summary>
    /// Undo and Clear sit at 90 and 91, apart from the data steps numbered 1 to 10.
    /// </summary>
    Undo = 90,
    Clear = 91,
}

public enum OrderNumberMode
{
    SquarespaceNumber = 0,
    NopGenerated = 20,
}

public enum PasswordMode
{
    RandomPasswordNoEmail = 0,
    RandomPasswordAndQueuePasswordRecovery = 10,
    FixedPasswordFromSetting = 20,
}

public enum PricesIncludeTaxMode
{
    Auto = 0,
    IncludeTax = 10,
    ExcludeTax = 20,
}

public enum ProductPublishMode
{
    AsInSquarespace = 0,
    AllUnpublished = 10,
    AllPublished = 20,
}

public enum ProductsApiVersion
{
    V2 = 0,
    V11 = 10,
}

/// <summary>
/// Numbers 3 and 7 are unused, and no member is zero.
/// </summary>
public enum RedirectKind
{
    Product = 1,
    Category = 2,
    Page = 4,
    Blog = 5,
    Post = 6,
    UrlMapping = 8,
    Manual = 9,
    Wildcard = 10
}

/// <summary>
/// Members run without gaps from 1 to 26, and zero names no entity type.
/// </summary>
public enum SquarespaceEntityType
{
    Site = 1,
    StorePage = 2,
    CsvCategory = 3,
    Product = 4,
    ProductVariant = 5,
    ProductImage = 6,
    DigitalGood = 7,
    InventoryItem = 8,
    Profile = 9,
    ProfileAddress = 10,
    Discount = 11,
    Order = 12,
    OrderLineItem = 13,
    OrderFulfillment = 14,
    Transaction = 15,
    OrderCustomer = 16,
    Page = 17,
    Post = 18,
    Comment = 19,
    ContentImage = 20,
    UrlMapping = 21,
    PlaceholderProduct = 22,
    NopMenu = 23,
    ProductOption = 24,
    ProductOptionValue = 25,
    Blog = 26
}

public enum StagingStatus
{
    Pending = 0,
    Loaded = 10,
    Failed = 20,
    Skipped = 30,
}

public enum StepRequirement
{
    None = 0,
    ProductsApi = 1,
    InventoryApi = 2,
    OrdersApi = 3,
    ProfilesApi = 4,
    TransactionsApi = 5,
    DiscountsApi = 6,
    SiteExportFile = 7,
    ProductsCsvFile = 8,
    UrlMappingsText = 9,
}

public enum UnknownCurrencyMode
{
    UsePrimaryRate1 = 0,
    CreateCurrency = 10,
    FailStep = 20,
}
