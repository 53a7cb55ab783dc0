namespace LorlaNor.Core.Events
{
    public interface IEventPublisher
    {
        Task<object> PublishAsync<TEvent>(TEvent @event, int sourceId = 0, string sourceName = "", params object[] parameters);
    }

    /// <summary>Handles one event type; implemented by source plug-ins.</summary>
    public interface IConsumer<T>
    {
        Task<object> HandleEventAsync(T eventMessage, int sourceId, object[] parameters);
    }
}
