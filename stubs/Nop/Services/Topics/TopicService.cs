// Stand-in of nopCommerce's topic service (Nop.Services.Topics): topics in the Topic table.
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Topics;

/// <summary>Reads and writes topics.</summary>
public interface ITopicService
{
    Task<Topic> GetTopicByIdAsync(int topicId);

    Task InsertTopicAsync(Topic topic);

    Task UpdateTopicAsync(Topic topic);

    Task DeleteTopicAsync(Topic topic);
}

/// <summary>Topic service over the Topic table.</summary>
public class TopicService : ITopicService
{
    protected readonly IRepository<Topic> _topicRepository;

    public TopicService(IRepository<Topic> topicRepository)
    {
        _topicRepository = topicRepository;
    }

    public virtual async Task<Topic> GetTopicByIdAsync(int topicId) => await _topicRepository.GetByIdAsync(topicId);

    public virtual async Task InsertTopicAsync(Topic topic) => await _topicRepository.InsertAsync(topic);

    public virtual async Task UpdateTopicAsync(Topic topic) => await _topicRepository.UpdateAsync(topic);

    public virtual async Task DeleteTopicAsync(Topic topic) => await _topicRepository.DeleteAsync(topic);
}
