/*
 * Deletes the pictures recorded during import. The collected picture ids are taken out of the
 * shared list, and their product-picture links are removed before the pictures themselves, which
 * are deleted in batches.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data.Extensions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    public async Task ClearImportedImagesAsync(MigrationContext context)
    {
        if (_pictureIds.Any())
        {
            // The set drops duplicate ids, so the shared list can be cleared at once.
            var pictureIds = _pictureIds.ToHashSet();
            _pictureIds.Clear();

            await TryAsync(context, "Deleted product pictures", async () =>
            {
                await DeleteWhereAsync<ProductPicture>(context, "Deleted product pictures", pp => pictureIds.Contains(pp.PictureId));
            });

            // Each batch holds at most SqlInChunk ids; with 2500 ids and a limit of 1000, there
            // are three deletes.
            foreach (var chunk in pictureIds.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
            {
                await DeleteWhereAsync<Picture>(context, "Deleted pictures", p => chunk.Contains(p.Id));
            }
        }
    }
}
