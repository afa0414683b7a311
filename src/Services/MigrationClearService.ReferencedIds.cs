/*
 * Gathers, from nopCommerce catalog, shipping, vendor and migration-map tables, the picture,
 * download and address ids that rows reference, and adds them to three id sets on
 * MigrationClearService. Each query runs on the shared data provider and is awaited in turn.
 * UnionWith merges results, so an id found in several tables is stored once. Nothing is removed
 * from the sets here, so ids already in them before the call remain.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    /// <summary>
    /// The three sets hold the full collection only after this method completes. Each query reads a
    /// whole table, projected to a single id column.
    /// </summary>
    private async Task CollectReferencedIdsAsync()
    {
        // Collect all PictureIds still referenced by any nop data
        _pictureIds.UnionWith(
            await _dataProvider.GetTable<ProductPicture>()
                .Select(x => x.PictureId).Distinct().ToListAsync());

        _pictureIds.UnionWith(
            await _dataProvider.GetTable<ProductAttributeValuePicture>()
                .Select(x => x.PictureId).Distinct().ToListAsync());

        _pictureIds.UnionWith(
            await _dataProvider.GetTable<ProductAttributeCombinationPicture>()
                .Select(x => x.PictureId).Distinct().ToListAsync());

        // ImageSquaresPictureId is a second picture column on attribute values, and rows holding
        // zero are skipped.
        _pictureIds.UnionWith(
            await _dataProvider.GetTable<ProductAttributeValue>()
                .Where(x => x.ImageSquaresPictureId > 0)
                .Select(x => x.ImageSquaresPictureId).Distinct().ToListAsync());

        // The category, manufacturer and vendor queries have no Distinct, so duplicates are
        // dropped by UnionWith instead.
        _pictureIds.UnionWith(
            await _dataProvider.GetTable<Category>()
                .Where(x => x.PictureId > 0)
                .Select(x => x.PictureId).ToListAsync());

        _pictureIds.UnionWith(
            await _dataProvider.GetTable<Manufacturer>()
                .Where(x => x.PictureId > 0)
                .Select(x => x.PictureId).ToListAsync());

        _pictureIds.UnionWith(
            await _dataProvider.GetTable<Vendor>()
                .Where(x => x.PictureId > 0)
                .Select(x => x.PictureId).ToListAsync());

        // Adds pictures that MigrationMap records as created by the plugin, matched by entity name
        // "Picture" and CreatedByPlugin, whether or not a catalog row points to them.
        _pictureIds.UnionWith(
            await _dataProvider.GetTable<MigrationMap>()
                .Where(x => x.NopEntityName == "Picture" && x.CreatedByPlugin && x.NopEntityId > 0)
                .Select(x => x.NopEntityId).ToListAsync());

        // Collect all DownloadIds still referenced by any nop data
        _downloadIds.UnionWith(
            await _dataProvider.GetTable<Product>()
                .Where(x => x.DownloadId > 0)
                .Select(x => x.DownloadId).ToListAsync());

        // Product has two download columns, the main file and the sample file, so each is read by
        // its own query.
        _downloadIds.UnionWith(
            await _dataProvider.GetTable<Product>()
                .Where(x => x.SampleDownloadId > 0)
                .Select(x => x.SampleDownloadId).ToListAsync());

        // Collect all AddressIds still referenced by any nop data
        _addressIds.UnionWith(
            await _dataProvider.GetTable<Vendor>()
                .Where(x => x.AddressId > 0)
                .Select(x => x.AddressId).ToListAsync());

        // In this method, addresses come only from vendors and warehouses.
        _addressIds.UnionWith(
            await _dataProvider.GetTable<Warehouse>()
                .Where(x => x.AddressId > 0)
                .Select(x => x.AddressId).ToListAsync());
    }
}
