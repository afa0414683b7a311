using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Squarespace pages. A page whose slug is one of the mapped policy URLs
/// maps onto the stock Nop policy topic; every other page becomes a normal <see cref="Topic"/>.
/// </summary>
public class PageMigrator : TopicMigratorBase
{
    #region Ctor

    /// <summary>
    /// Creates a migrator.
    /// </summary>
    public PageMigrator(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService, ITopicTemplateService topicTemplateService)
        : base(services, topicRepository, topicService, topicTemplateService)
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resolves the Nop policy topic a page should map onto, when its slug is one of the
    /// configured policy URLs and <see cref="SquarespaceMigrationSettings.ImportPolicies"/> is on.
    /// Comparison ignores leading and trailing slashes.
    /// </summary>
    public static (string SettingName, string TopicName, string SystemName)? GetPolicy(SquarespaceMigrationSettings settings, string? slug)
    {
        static bool same(string? configured, string value) =>
            !string.IsNullOrWhiteSpace(configured)
            && string.Equals(configured.Trim().Trim('/'), value.Trim('/'), StringComparison.OrdinalIgnoreCase);

        if (!settings.ImportPolicies || string.IsNullOrWhiteSpace(slug))
            return null;

        var (shippingSystemName, termsSystemName, privacySystemName) = SquarespaceMigrationDefaults.PolicyTopicSystemNames;

        if (same(settings.TermsPageSlug, slug))
            return (nameof(settings.TermsPageSlug), termsSystemName.Replace('_', ' '), termsSystemName);

        if (same(settings.PrivacyPageSlug, slug))
            return (nameof(settings.PrivacyPageSlug), privacySystemName.Replace('_', ' '), privacySystemName);

        if (same(settings.ShippingPageSlug, slug))
            return (nameof(settings.ShippingPageSlug), shippingSystemName.Replace('_', ' '), shippingSystemName);

        return null;
    }

    /// <summary>
    /// Load one page row.
    /// </summary>
    protected async Task<LoadResult> LoadPageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var slug = SquarespaceJson.Str(json, "slug");
        var title = CommonHelper.EnsureMaximumLength(
            HtmlHelper.SingleLine(System.Net.WebUtility.HtmlDecode(SquarespaceJson.Str(json, "title") ?? slug ?? row.SourceKey)), 400);
        var policy = GetPolicy(settings, slug);
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var topic = map == null ? null : await _topicService.GetTopicByIdAsync(map.NopEntityId);

        if (topic != null && !ShouldUpdate(context, map!, null, hash))
            return LoadResult.Skipped(null, topic.Id);

        var body = await CleanHtmlAsync(context, SquarespaceJson.Str(json, "content"), title);
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var extra = !string.IsNullOrEmpty(map?.ExtraJson) ? JsonNode.Parse(map!.ExtraJson!) as JsonObject ?? new JsonObject() : new JsonObject();
        var systemName = policy?.SystemName ?? SquarespaceMigrationDefaults.PageTopicSystemNamePrefix + (string.IsNullOrEmpty(slug) ? SquarespaceKey.Id(row.SourceKey) : slug);

        if (map == null && policy == null)
        {
            // Repeat run coming off a wiped staging database: adopt the still-existing Topic
            // rather than minting a second one.
            topic = await GetUnmappedTopicAsync(systemName);

            if (topic != null)
                await LogAsync(context, MigrationLogLevel.Info, $"Adopted existing '{title}' as {nameof(Topic)} {topic.SystemName} (no migration map).", entityType: SquarespaceEntityType.Page, sourceKey: row.SourceKey, nopEntityId: topic.Id);
        }

        // Map a policy slug onto the existing stock policy topic.
        if (topic == null && policy != null && settings.MapPoliciesToNopTopics)
        {
            topic = await GetTopicBySystemNameAsync(policy.Value.TopicName);

            if (topic != null)
            {
                createdByPlugin = false;
                extra[nameof(Topic.Body)] = topic.Body;
            }
        }

        if (string.IsNullOrWhiteSpace(body) && policy != null && !createdByPlugin)
            return LoadResult.Skipped($"Policy page mapped onto an empty topic {policy.Value.SettingName}.");

        var isNew = topic == null;

        if (isNew)
            createdByPlugin = true;

        // Honour Squarespace's own publish state -- an unpublished page stays hidden rather than live.
        var published = string.IsNullOrEmpty(SquarespaceJson.Str(json, "status"))
            || SquarespaceJson.Str(json, "status") == SquarespaceMigrationDefaults.SquarespacePublishedMarker;

        topic ??= new()
        {
            IncludeInSitemap = true,
            AccessibleWhenStoreClosed = false,
            IsPasswordProtected = false,
            SubjectToAcl = false,
            AvailableStartDateTimeUtc = null,
            AvailableEndDateTimeUtc = null
        };

        if (isNew)
        {
            topic.SystemName = await GetUniqueSystemNameAsync(systemName, topic.Id);
            topic.TopicTemplateId = await GetTopicTemplateIdAsync(context);
        }

        if (createdByPlugin && (isNew || settings.OverwriteAdminEditableFields))
        {
            topic.Published = published;
            topic.DisplayOrder = SquarespaceJson.Int(json, "menuOrder") ?? 0;
            topic.LimitedToStores = settings.LimitToTargetStore;
        }

        // Only overwrite identity fields when this migration owns the topic -- a mapped policy
        // page keeps its own title and meta fields.
        if (createdByPlugin)
        {
            topic.Title = title;
            topic.MetaTitle = title;
            var metaDescription = HtmlHelper.TextFromHtml(SquarespaceJson.Str(json, "description"));
            topic.MetaDescription = HtmlHelper.Truncate(HtmlHelper.SingleLine(string.IsNullOrWhiteSpace(metaDescription) ? HtmlHelper.TextFromHtml(body) : metaDescription), 400);
        }

        topic.Body = string.IsNullOrWhiteSpace(body) ? HtmlHelper.Encode(title) : body;

        if (isNew)
        {
            await _topicService.InsertTopicAsync(topic);

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Page, row.SourceKey, SquarespaceMigrationDefaults.TopicEntityType, topic.Id, context.Run.Id,
                createdByPlugin: true, slug: slug ?? string.Empty, contentHash: string.Empty);
        }
        else
        {
            await _topicService.UpdateTopicAsync(topic);
        }

        // A mapped policy keeps its stock slug: never install a new one over it.
        if (createdByPlugin && (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, SquarespaceMigrationDefaults.TopicEntityType))))
            await _services.SlugHelper.EnsureSlugAsync(topic, slug, title);

        if (createdByPlugin)
            await SaveStoreMappingAsync(context, topic);

        if (!published && createdByPlugin)
            await LogAsync(context, MigrationLogLevel.Info, $"{title} was not published in Squarespace ({SquarespaceJson.Str(json, "status")}); imported hidden.", entityType: SquarespaceEntityType.Page, sourceKey: row.SourceKey, nopEntityId: topic.Id);

        extra["sourceUrlId"] = SquarespaceJson.Str(json, "sourceUrlId");
        extra["publishOn"] = SquarespaceJson.Str(json, "status");
        extra["topicSystemName"] = topic.SystemName;

        if (policy != null)
            extra["mappedPolicy"] = policy.Value.SettingName;

        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Page, row.SourceKey, SquarespaceMigrationDefaults.TopicEntityType, topic.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, contentHash: hash,
            extraJson: extra.ToJsonString(),
            sourcePath: GetSourcePath(context, SquarespaceJson.Str(json, "sourceFilePath") ?? SquarespaceJson.Str(json, "path")));

        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }

    #endregion

    #region Properties

    /// <summary>
    /// The progress step this migrator represents.
    /// </summary>
    public override MigrationStepType StepType => MigrationStepType.Pages;

    #endregion

    #region Extract

    /// <summary>
    /// Reads the selected site export and captures one staging row per content page,
    /// skipping site-level and structural pages.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var count = await ExtractFromSiteExportAsync(context, (item, position) =>
        {
            var title = item["title"]?.GetValue<string>();
            var type = item["type"]?.GetValue<string>();
            var isSite = type != "page" || string.IsNullOrEmpty(title);

            if (isSite || type is "CATEGORY" or "NOT_FOUND")
                return [];

            return
            [
                NewRow(context, SquarespaceEntityType.Page, SquarespaceKey.For("page", item["id"]?.GetValue<string>() ?? title), null, position, item.ToJsonString()),
            ];
        });

        await EndExtractAsync(context, count);
    }

    #endregion

    #region Load

    /// <summary>
    /// Loads staged pages into Topics in dependency order.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { SquarespaceEntityType.Page }, SquarespaceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadPageAsync(context, row, json));
    }

    #endregion
}
