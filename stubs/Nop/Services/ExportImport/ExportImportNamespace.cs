// Stand-in of nopCommerce's Nop.Services.ExportImport namespace: the plug-in imports it (MigrationClearService)
// but calls nothing from it, so it holds no service; this empty type only makes the namespace exist.
namespace Nop.Services.ExportImport;

internal static class ExportImportNamespace
{
}
