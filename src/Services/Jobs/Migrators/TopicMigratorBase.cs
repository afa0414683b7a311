/*
 * Provides shared topic helpers for migrators that create nopCommerce topics. The template id is
 * resolved once per MigrationContext. An existing topic found by system name is reused only when
 * it is not already mapped to an imported Squarespace page. New system names get a numeric suffix
 * until they no longer clash with another topic.
 */
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

public abstract class TopicMigratorBase : EntityMigratorBase
{
    protected readonly IRepository<Topic> _topicRepository;
    protected readonly ITopicService _topicService;
    protected readonly ITopicTemplateService _topicTemplateService;

    protected TopicMigratorBase(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService, ITopicTemplateService topicTemplateService)
        : base(services)
    {
        _topicRepository = topicRepository;
        _topicService = topicService;
        _topicTemplateService = topicTemplateService;
    }

    /// <summary>
    /// The result is cached in the context under this key. It uses the configured template if that
    /// template exists, otherwise the template with the lowest DisplayOrder, and 0 when there are
    /// no templates.
    /// </summary>
    protected async Task<int> GetTopicTemplateIdAsync(MigrationContext context)
        => await context.GetOrAddAsync(nameof(Topic) + ".TemplateId", async () =>
        {
            var templates = await _topicTemplateService.GetAllTopicTemplatesAsync();
            var template = templates.FirstOrDefault(template => template.Id == context.Settings.TopicTemplateId)
                ?? templates.OrderBy(template => template.DisplayOrder).FirstOrDefault();
            return template?.Id ?? 0;
        });

    protected async Task<Topic> GetTopicBySystemNameAsync(string systemName)
    {
        if (string.IsNullOrEmpty(systemName))
            return null;

        // Ordering by Id makes duplicate system names resolve to the oldest topic.
        return await _topicRepository.Table
            .Where(topic => topic.SystemName == systemName)
            .OrderBy(topic => topic.Id)
            .FirstOrDefaultAsync();
    }

    protected async Task<Topic> GetUnmappedTopicAsync(string systemName)
    {
        // The name is cut to 380 characters, the same cut GetUniqueSystemNameAsync applies, so the
        // lookup can match names stored that way.
        var topic = await GetTopicBySystemNameAsync(CommonHelper.EnsureMaximumLength(systemName, 380));
        if (topic is null)
            return null;

        foreach (var type in new[] { SquarespaceEntityType.Page })
        {
            // A topic already mapped to a page belongs to another imported item, so it is not
            // handed out again.
            if (await _services.MapService.GetByNopIdAsync(null, type, topic.Id) is not null)
                return null;
        }

        return topic;
    }

    protected async Task<string> GetUniqueSystemNameAsync(string systemName, int topicId)
    {
        systemName = CommonHelper.EnsureMaximumLength(systemName, 380);
        var name = systemName;
        // If "about" is taken, the loop tries "about-2", then "about-3", and so on. The topic's
        // own id is excluded, so it keeps its current name. The suffix is added after the cut, so
        // the result can exceed 380 characters.
        for (var suffix = 2; await _topicRepository.Table.AnyAsync(topic => topic.SystemName == name && topic.Id != topicId); suffix++)
            name = $"{systemName}-{suffix}";

        return name;
    }
}
