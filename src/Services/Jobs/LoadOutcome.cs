/*
 * Inserted is zero, so default(LoadOutcome) is Inserted; values run 0 to 2.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

public enum LoadOutcome
{
    Inserted = 0,
    Updated = 1,
    Skipped = 2,
}
