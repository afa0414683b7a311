/*
 * Maps each migration step to the inputs it needs and decides which steps are offered and switched
 * on. Two static tables hold the required and the optional inputs for each step type, and both
 * lookups return an empty array for a step type that has no entry. The list of selectable steps is
 * built from the enum, leaving out Site, Undo and Clear. Store settings turn each data step on or
 * off, and Inventory is dropped whenever Products is imported.
 */
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Centralizes step → connector wiring so the job runner and the selector
/// page never drift apart: this class knows which file/connector each step needs.
/// </summary>
public static class MigrationSteps
{
    /// <summary>
    /// Each step's required imports, mapping 1:1 onto the connector surface
    /// (API endpoints and file types).
    /// </summary>
    private static readonly Dictionary<MigrationStepType, StepRequirement[]> _requirements = new()
    {
        [MigrationStepType.Site] = new[] { StepRequirement.ProductsApi },
        [MigrationStepType.Categories] = new[] { StepRequirement.ProductsApi },
        [MigrationStepType.Products] = new[] { StepRequirement.ProductsApi },
        [MigrationStepType.Inventory] = new[] { StepRequirement.InventoryApi },
        [MigrationStepType.Customers] = new[] { StepRequirement.ProfilesApi },
        [MigrationStepType.Discounts] = new[] { StepRequirement.DiscountsApi },
        [MigrationStepType.Orders] = new[] { StepRequirement.OrdersApi },
        [MigrationStepType.Pages] = new[] { StepRequirement.SiteExportFile },
        [MigrationStepType.Posts] = new[] { StepRequirement.SiteExportFile },
        [MigrationStepType.Redirects] = System.Array.Empty<StepRequirement>(),
        [MigrationStepType.Undo] = System.Array.Empty<StepRequirement>(),
        [MigrationStepType.Clear] = System.Array.Empty<StepRequirement>(),
    };

    /// <summary>
    /// Optional fallback/supplement inputs, kept separate from the required
    /// ones so that a missing optional source never blocks a step.
    /// </summary>
    private static readonly Dictionary<MigrationStepType, StepRequirement[]> _optionalRequirements = new()
    {
        [MigrationStepType.Categories] = new[] { StepRequirement.ProductsCsvFile },
        [MigrationStepType.Products] = new[] { StepRequirement.ProductsCsvFile },
        [MigrationStepType.Orders] = new[] { StepRequirement.TransactionsApi },
        [MigrationStepType.Redirects] = new[] { StepRequirement.UrlMappingsText },
    };

    /// <summary>
    /// Returns the stored array for a mapped step. Unmapped values get an empty sequence rather
    /// than null, so callers can enumerate without checks.
    /// </summary>
    public static IEnumerable<StepRequirement> GetRequirements(MigrationStepType stepType)
    {
        // Redirects, Undo and Clear are mapped to empty arrays, so they also come back empty. They
        // need no input and go through the same path as an unmapped type.
        return _requirements.TryGetValue(stepType, out StepRequirement[] requirements)
            ? requirements
            : System.Array.Empty<StepRequirement>();
    }

    /// <summary>
    /// Only Categories, Products, Orders and Redirects have optional inputs. Every other step,
    /// including unmapped ones, gets an empty sequence.
    /// </summary>
    public static IEnumerable<StepRequirement> GetOptionalRequirements(MigrationStepType stepType)
    {
        return _optionalRequirements.TryGetValue(stepType, out StepRequirement[] requirements)
            ? requirements
            : System.Array.Empty<StepRequirement>();
    }

    /// <summary>
    /// Site is left out as well as Undo and Clear. The result is ordered by the enum's underlying
    /// integer value, so the list follows the numeric order of MigrationStepType.
    /// </summary>
    public static IList<MigrationStepType> GetSelectableSteps()
    {
        // Undo and Clear are maintenance tasks, not data-import steps.
        return System.Enum.GetValues<MigrationStepType>()
            .Where(type => type != MigrationStepType.Site && type != MigrationStepType.Undo && type != MigrationStepType.Clear)
            .OrderBy(type => (int)type)
            .ToList();
    }

    /// <summary>
    /// Reads the store's import flags to decide whether a step runs. For example, ImportInventory
    /// true with ImportProducts true gives false for Inventory, and true only when ImportProducts
    /// is false.
    /// </summary>
    public static bool IsSelectedBySettings(SquarespaceMigrationSettings settings, MigrationStepType stepType)
    {
        // Site, Undo, Clear and any other value fall to the default arm and are never selected by
        // settings.
        return stepType switch
        {
            MigrationStepType.Categories => settings.ImportCategories,
            MigrationStepType.Products => settings.ImportProducts,
            MigrationStepType.Inventory => settings.ImportInventory && !settings.ImportProducts,
            MigrationStepType.Customers => settings.ImportCustomers,
            MigrationStepType.Discounts => settings.ImportDiscounts,
            MigrationStepType.Orders => settings.ImportOrders,
            MigrationStepType.Pages => settings.ImportPages,
            MigrationStepType.Posts => settings.ImportPosts,
            MigrationStepType.Redirects => settings.ImportRedirects,
            _ => false,
        };
    }
}
