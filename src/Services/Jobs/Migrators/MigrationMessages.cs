/*
 * Supplies the fixed text pieces that descriptions of migrated discounts are assembled from. These
 * are a lead-in for discounts imported inactive, reason phrases, and the separators that join
 * reasons and wrap a code in parentheses. Some reasons are split into a prefix and a suffix around
 * an inserted value such as a code. Each piece is a get-only property that returns a constant
 * literal.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Text pieces of the descriptions written onto migrated discounts.
/// </summary>
public static class MigrationMessages
{
    public static string DiscountDescrSuffixCodeSeparator => " (";
    public static string DiscountDescrSuffixCloseParen => ")";
    public static string DiscountDescrSuffixWholeCatalog => "it applies to all products";
    public static string DiscountDescrSuffixCategoryRestrictionEmpty => "it is restricted to products, but names none";
    public static string DiscountDescrPrefixUnknownApplicability => "it applies to an unknown selection: ";
    public static string DiscountDescrSuffixSalePricesNotImported => "its sale prices per product are not imported";
    public static string DiscountDescrSuffixSelProds => "it applies to selected products only";
    public static string DiscountDescrSuffixNoCode => "it requires a code, but has none";
    /// <summary>
    /// Used as a pair around a code, these read "the code X is already used by another discount".
    /// </summary>
    public static string DiscountDescrPrefixCodeAlreadyExists => "the code ";
    public static string DiscountDescrSuffixCodeAlreadyExists => " is already used by another discount";
    public static string DiscountDescrSuffixZeroValue => "its value is zero";
    public static string DiscountDescrPrefixImportedInactiveBecause => "Imported inactive because: ";
    /// <summary>
    /// Joined with this separator after the lead-in, two reasons read "Imported inactive because:
    /// its value is zero; it requires a code, but has none".
    /// </summary>
    public static string DiscountDescrConditionSeparator => "; ";
}
