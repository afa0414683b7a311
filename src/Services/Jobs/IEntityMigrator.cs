/*
 * Defines what a migrator for one step type exposes: its step type, its requirements, an optional
 * count, and three asynchronous phases that each take a shared MigrationContext.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Contract every entity-type migrator implements.
/// </summary>
public interface IEntityMigrator
{
    MigrationStepType StepType { get; }
    IEnumerable<StepRequirement> RequiredRequirements { get; }

    /// <summary>
    /// The nullable result lets an implementation report no count.
    /// </summary>
    Task<int?> CountAsync(MigrationContext context);

    Task ExtractAsync(MigrationContext context);
    Task LoadAsync(MigrationContext context);
    Task PostLoadAsync(MigrationContext context);
}
