// Stand-in of nopCommerce's topic template service (Nop.Services.Topics): the TopicTemplate table.
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Topics;

/// <summary>Reads topic templates.</summary>
public interface ITopicTemplateService
{
    /// <summary>All topic templates by display order.</summary>
    Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync();
}

/// <summary>Topic template service over the TopicTemplate table.</summary>
public class TopicTemplateService : ITopicTemplateService
{
    protected readonly IRepository<TopicTemplate> _topicTemplateRepository;

    public TopicTemplateService(IRepository<TopicTemplate> topicTemplateRepository)
    {
        _topicTemplateRepository = topicTemplateRepository;
    }

    public virtual async Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync() =>
        await _topicTemplateRepository.Table.OrderBy(template => template.DisplayOrder).ThenBy(template => template.Id).ToListAsync();
}
