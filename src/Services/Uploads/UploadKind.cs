/*
 * Numbering starts at 1, so default(UploadKind) is zero and matches neither kind.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

public enum UploadKind
{
    SiteExport = 1,
    ProductsCsv = 2
}
