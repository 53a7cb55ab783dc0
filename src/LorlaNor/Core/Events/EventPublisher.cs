/*
 * Hands an event to one consumer chosen by source type. The source is loaded by sourceId, or built
 * from sourceName when no id is given. With neither, or an id that finds nothing, null is
 * returned. Consumers of IConsumer<TEvent> are resolved from EngineContext, and the first one
 * whose assembly declares a concrete IAbstract class with a matching SourceType attribute handles
 * the event. Its result is returned. If a consumer throws, the exception is logged and the next
 * consumer is tried.
 */
using System.Reflection;
using EntityModel.Internal;
using Serilog;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core.Infrastructure;
using Source = EntityModel.Internal.Source;

namespace LorlaNor.Core.Events;

public class EventPublisher : IEventPublisher
{
    private readonly ILogger _logger;
    private readonly IQueryRepository<Source> _repository;

    public EventPublisher(ILogger logger, IQueryRepository<Source> repository)
    {
        _logger = logger;
        _repository = repository;
    }

    public virtual async Task<object> PublishAsync<TEvent>(TEvent @event, int sourceId = 0, string sourceName = "", params object[] parameters)
    {
        Source source = new Source();
        if (sourceId > 0)
        {
            source = await _repository.GetById(sourceId);
            if (source == null)
                return null;
        }
        else if(!string.IsNullOrEmpty(sourceName))
        {
            source.SourceType = sourceName;
        }
        else
        {
            return null;
        }

        var consumers = EngineContext
            .Current
            .ResolveAll<IConsumer<TEvent>>()
            .ToList();
        
        foreach (var consumer in consumers)
        {
            try
            {
                var isSearchedConsumer = true;
                // A loaded source with no SourceType matches every consumer, so the first one
                // resolved wins. Otherwise Key is compared ignoring case and Name exactly: "sap"
                // matches Key "SAP" but not Name "SAP".
                if (source != null && !string.IsNullOrEmpty(source.SourceType))
                {
                    isSearchedConsumer = consumer.GetType().Assembly.GetTypes()
                        .Any(x => typeof(IAbstract).IsAssignableFrom(x)
                                  && !typeof(IAbstract).IsGenericTypeDefinition && x.IsClass && !x.IsAbstract && x.GetCustomAttributes().OfType<SourceType>()
                                      .Any(st => string.Equals(st.Key, source.SourceType, StringComparison.OrdinalIgnoreCase)
                                                 || string.Equals(st.Name, source.SourceType, StringComparison.Ordinal)));
                }

                if (isSearchedConsumer)
                    return await consumer.HandleEventAsync(@event, sourceId, parameters);
            }
            catch(Exception exception)
            {
                try
                {
                    _logger.Error(exception.Message, exception);
                }
                catch {}
            }
        }

        return null;
    }
}
