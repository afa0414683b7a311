// Stand-in of nopCommerce's events (Nop.Services.Events): consumers and the publisher that hands an event to each of them.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Events;

/// <summary>Handles events of type <typeparamref name="T"/>.</summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>Publishes events.</summary>
public interface IEventPublisher
{
    /// <summary>Hands the event to every consumer of its type registered in the services.</summary>
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>Event publisher over the consumers registered in the services.</summary>
public class EventPublisher : IEventPublisher
{
    protected readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(@event);
    }
}
