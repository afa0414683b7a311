/*
 * Wipes the plugin's own migration tables while keeping the log, step and run rows of the run
 * doing the wiping. It also holds the helper that undoes a migration's change to a topic, either
 * by deleting the topic or by restoring its body.
 */
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Topics;

using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services
{
    /// <summary>
    /// Clear migration results and data service
    /// </summary>
    public partial class MigrationClearService
    {
        public async Task ClearMigrationDataAsync(MigrationContext context)
        {
            var runId = context.Run.Id;
            // No predicate is given, so staging and map rows of every run are removed, the current
            // run included.
            await DeleteWhereAsync<MigrationStaging>(context, "Deleting staging rows");
            await DeleteWhereAsync<MigrationMap>(context, "Deleting mapping rows");

            // The map cache is cleared after the map rows are gone, so no cached lookup can return
            // a mapping that no longer exists.
            _mapService.ClearCache();

            // The filter RunId != runId keeps the current run's log, step and run rows, so the run
            // can keep reporting progress into them.
            await DeleteWhereAsync<MigrationLog>(
                context,
                "Deleting log rows", 
                x => x.RunId != runId);

            await DeleteWhereAsync<MigrationStep>(
                context,
                "Deleting steps rows", 
                x => x.RunId != runId);

            await DeleteWhereAsync<MigrationRun>(
                context, 
                "Deleting runs rows",
                x => x.Id != runId);
        }

        /// <summary>
        /// Delete a topic created by the plugin, or restore its body from the map's extra json
        /// </summary>
        private async Task ClearTopicsAsync(MigrationContext context, MigrationMap map)
        {
            var topicId = map.NopEntityId;
            var entity = await _dataProvider.GetTable<Topic>().FirstOrDefaultAsync(x => x.Id == topicId);
            // A topic that was already deleted leaves nothing to do.
            if (entity == null) return;

            if (map.CreatedByPlugin)
            {
                await _topicService.DeleteTopicAsync(entity); 
                Count("Topics deleted", 1);                
                return;
            }

            // If ExtraJson is empty, or parses to something other than an object, extra is null
            // and the topic is left unchanged. Text that is not valid JSON makes JsonNode.Parse
            // throw.
            var extra = string.IsNullOrEmpty(map.ExtraJson) ? null :
                        JsonNode.Parse(map.ExtraJson) as JsonObject;

            if (extra?["ExtraBodyJson"] is not JsonValue extraBody)
                return;

            // For example, ExtraJson {"ExtraBodyJson":"<p>Old</p>"} sets Body to "<p>Old</p>". A
            // non-string value there makes GetValue<string> throw.
            entity.Body = extraBody.GetValue<string>();

            await _topicService.UpdateTopicAsync(entity);
            context.Step.Updated += 1;
        }
    }
}
