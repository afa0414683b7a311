/*
 * Shared helpers for the clear steps: tests on a map's type, a keyset-paged bulk delete loop that
 * reports progress, and removal of picture files from disk with failures logged rather than
 * thrown.
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Nop.Core;
using Nop.Services.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services
{
    public partial class MigrationClearService
    {
        #region Utilities

        private static bool IsPageMap(MigrationMap map) => map.EntityTypeId == (int)SquarespaceEntityType.Page;

        private static bool IsMenuMap(MigrationMap map) => map.EntityTypeId == (int)SquarespaceEntityType.NopMenu;

        /// <summary>
        /// Returns 1 or 0, so results can be summed over a list of maps.
        /// </summary>
        private static int CountCheckoutAttributeMap(MigrationMap map)
            => map.NopEntityName == "CheckoutAttribute" ? 1 : 0;

        /// <summary>
        /// Deletes the matching rows in id order, one chunk per round trip, so each IN() list
        /// stays small and a stopped run can simply be started again.
        /// </summary>
        private async Task BulkClearAsync<TEntity>(MigrationContext context,
            Expression<Func<TEntity, bool>> predicate, MigrationStep step, string name,
            Func<IList<int>, Task> beforeDelete = null, bool counted = true, Func<Task> afterDelete = null)
            where TEntity : BaseEntity
        {
            // This is a keyset cursor. Each round reads only ids above the last id of the previous
            // chunk. With a chunk of 500, the first round takes ids 1 to 500 and the next starts
            // above 500. The cursor advances even if some rows survive the delete, so the loop
            // always ends.
            var afterId = 0;

            while (true)
            {
                await CheckRequestsAsync(context);

                var query = _dataProvider.GetTable<TEntity>().Where(entity => entity.Id > afterId);
                if (predicate != null)
                    query = query.Where(predicate);

                List<int> ids = await query
                    .OrderBy(entity => entity.Id)
                    .Select(entity => entity.Id)
                    .Take(SquarespaceMigrationDefaults.SqlInChunk)
                    .ToListAsync();

                // An empty chunk ends the loop. With no matching rows, nothing is deleted and the
                // step message is not changed.
                if (!ids.Any())
                    break;

                step.Message = _phase + ": " + name;

                // beforeDelete receives the chunk's ids while the rows still exist, so it can read
                // or clean up data that depends on them.
                if (beforeDelete != null)
                    await beforeDelete(ids);

                var deleted = await _dataProvider.BulkDeleteAsync<TEntity>(entity => ids.Contains(entity.Id));
                afterId = ids[ids.Count - 1];

                // Count is always updated. Processed and Succeeded on the step grow only when
                // counted is true.
                Count(name, deleted);
                if (counted)
                {
                    step.Processed += deleted;
                    step.Succeeded += deleted;
                }

                if (afterDelete != null)
                    await afterDelete();

                // Progress is saved only when the heartbeat interval has passed since
                // context.LastHeartbeatUtc, not on every chunk.
                if (DateTime.UtcNow - context.LastHeartbeatUtc > SquarespaceMigrationDefaults.HeartbeatInterval)
                    await SaveProgressAsync(context);
            }
        }

        /// <summary>
        /// Removes the thumbnails of the deleted pictures and, when pictures are kept on disk,
        /// the original files too.
        /// </summary>
        private async Task DeletePictureFilesOnDiskAsync(MigrationContext context, HashSet<int> pictureIds)
        {
            context.Step.Message = _phase + ": picture files";
            var imagesPath = _fileProvider.GetLocalImagesPath(_mediaSettings);

            // Thumbnails are always removed. Originals are removed only when IsStoreInDbAsync is
            // false, meaning the pictures live as files.
            var (deleted, failed) = await DeletePictureFilesAsync(context,
                _fileProvider.Combine(imagesPath, NopMediaDefaults.ImageThumbsPath), pictureIds, false);

            if (!await _pictureService.IsStoreInDbAsync())
            {
                var (originalsDeleted, originalsFailed) = await DeletePictureFilesAsync(context, imagesPath, pictureIds, true);
                deleted += originalsDeleted;
                failed += originalsFailed;
            }

            Count("picture files", deleted);

            // Files that failed to delete do not stop the clear. They produce a single warning
            // with the total number.
            if (failed > 0)
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"{failed} picture file(s) could not be deleted and were left on disk.", null);
        }

        #endregion
    }
}
